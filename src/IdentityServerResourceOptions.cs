using Lordetro.Em2s.Identity.ApiKey;

namespace Lordetro.Em2s.Identity;

/// <summary>
/// The settings of an API protected by the EM2S identity server, read from the "IdentityServer"
/// configuration section
/// </summary>
public class IdentityServerResourceOptions : IdentityServerOptions
{
    /// <summary>
    /// The name of the application, from which the names known to the identity server are built
    /// (see <see cref="IdentityApplicationInfo"/>)
    /// </summary>
    public string ApplicationName { get; set; }

    /// <summary>
    /// The secret shared by the API resource and the API key client of the application
    /// </summary>
    public string ApplicationSecret { get; set; }

    /// <summary>
    /// The clock skew allowed when validating JWT access tokens
    /// </summary>
    public TimeSpan JwtValidationClockSkew { get; set; }

    /// <summary>
    /// How long introspection results of reference tokens are cached; zero or less turns caching off
    /// </summary>
    public TimeSpan ReferenceTokenCacheDuration { get; set; }

    /// <summary>
    /// The API key settings; its CacheDuration is 5 minutes unless configured
    /// </summary>
    public Em2SApiKeyAuthenticationOptions ApiKey { get; set; } = new();
}
