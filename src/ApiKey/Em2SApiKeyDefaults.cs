namespace Lordetro.Em2s.Identity.Authentication.ApiKey;

/// <summary>
/// Default values of the API key authentication
/// </summary>
public static class Em2SApiKeyDefaults
{
    /// <summary>
    /// How long a successful API key authentication is cached by default
    /// </summary>
    public static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromMinutes(5);
}
