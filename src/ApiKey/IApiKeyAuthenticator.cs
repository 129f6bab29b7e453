namespace Lordetro.Em2s.Identity.ApiKey;

/// <summary>
/// Exchanges an API key for a result describing whether authentication succeeded; the cancellation
/// token defaults to none.
/// </summary>
public interface IApiKeyAuthenticator
{
    /// <summary>
    /// Authenticates the specified api key.
    /// </summary>
    /// <param name="apiKey">The api key.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task<ApiKeyAuthenticationResult> AuthenticateAsync(string apiKey, CancellationToken cancellationToken = default);
}
