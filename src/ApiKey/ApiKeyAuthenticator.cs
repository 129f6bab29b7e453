using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Lordetro.Em2s.Identity.ApiKey;

/// <summary>
/// A service to contact the remote Em2s remote identity server to get a valid authentication based on an api key 
/// </summary>
internal class ApiKeyAuthenticator : IApiKeyAuthenticator
{
    /// <summary>
    /// The error message to use when the provided authority cannot be discovered
    /// </summary>
    public const string DiscoveryDocumentNotFoundErrorMessage = "Discovery document not found. Please check the configured url for EM2s Identity server";

    /// <summary>
    /// The error message to use when there is a failure trying to authenticate an api key
    /// </summary>
    public const string FailureAtAuthenticatingApiKeyErrorMessage = "The api could not be authenticated on configured EM2S Identity server";

    /// <summary>
    /// The scope value to be sent in all requests from this authenticator
    /// </summary>
    private const string IdentityServerScope = "IdentityServerApi";

    private readonly HttpClient httpClient;
    private readonly IOptions<ApiKeyAuthenticatorOptions> apiKeyOptions;
    private readonly ISystemClock clock;

    public ApiKeyAuthenticator(
        HttpClient httpClient, 
        IOptions<ApiKeyAuthenticatorOptions> apiKeyOptions,
        ISystemClock clock)
    {
        this.httpClient = httpClient;
        this.apiKeyOptions = apiKeyOptions;
        this.clock = clock;
    }

    /// <inheritdoc />
    private ApiKeyAuthenticatorOptions ApiKeyAuthenticatorOptions => apiKeyOptions.Value;

    /// <inheritdoc />
    public Task<ApiKeyAuthenticationResult> AuthenticateAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        // Whitespace-only keys are also rejected here, and the exception is thrown at once instead
        // of inside the returned task.
        if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentNullException(nameof(apiKey));

        return InternalAuthenticateAsync(apiKey, cancellationToken);
    }

    private async Task<ApiKeyAuthenticationResult> InternalAuthenticateAsync(string apiKey, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Throws if the authority is not an absolute URI.
        var authorityUri = new Uri(ApiKeyAuthenticatorOptions.Authority, UriKind.Absolute);
        // HTTPS is required for discovery unless the authority is an http address on this machine
        // (loopback), so the client secret and the key are not sent in plain text over a network.
        var requireHttpsForDiscovery = authorityUri.Scheme.Equals(Uri.UriSchemeHttps) || !authorityUri.IsLoopback;

        var discoveryDocRequest = new DiscoveryDocumentRequest
        {
            Address = authorityUri.AbsoluteUri,
            Policy = new() { RequireHttps = requireHttpsForDiscovery }
        };
        var discoveryResponse = await httpClient.GetDiscoveryDocumentAsync(discoveryDocRequest, cancellationToken);
        if (discoveryResponse == null || discoveryResponse.IsError)
        {
            return ApiKeyAuthenticationResult.CreateError(DiscoveryDocumentNotFoundErrorMessage);
        }

        var clientId = ApiKeyAuthenticatorOptions.ClientId;
        var clientSecret = ApiKeyAuthenticatorOptions.ClientSecret;
        // The time is taken before the token request, so the computed expiration errs on the early
        // side. For example, a request started at 12:00:00 with expires_in 3600 expires at
        // 13:00:00 even if the response arrives later.
        var now = clock.UtcNow;

        var tokenRequest = CreateTokenRequest(discoveryResponse.TokenEndpoint, apiKey, clientId, clientSecret);
        var tokenResponse = await httpClient.RequestTokenAsync(tokenRequest, cancellationToken);
        // A response without an access token counts as a failure even when it reports no error.
        if (tokenResponse == null || tokenResponse.IsError || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
        {
            return ApiKeyAuthenticationResult.CreateError(FailureAtAuthenticatingApiKeyErrorMessage);
        }

        var user = ClaimsHelper.BuildPrincipal(tokenResponse.AccessToken);
        var expiration = now.AddSeconds(tokenResponse.ExpiresIn);

        return new ApiKeyAuthenticationResult(user, apiKey, tokenResponse.AccessToken, expiration.UtcDateTime);
    }
    private TokenRequest CreateTokenRequest(string tokenEndpointUrl, string apiKey, string clientId, string clientSecret)
    {
        var request = new TokenRequest
        {
            Address = tokenEndpointUrl,
            ClientId = clientId,
            ClientSecret = clientSecret,
            GrantType = "em2s_api_key",
        };

        // The key is sent as a custom "ApiKey" parameter together with the custom grant type
        // "em2s_api_key".
        request.Parameters.Add("ApiKey", apiKey);
        request.Parameters.Add("scope", IdentityServerScope);

        return request;
    }
}
