namespace Lordetro.Em2s.Identity.ApiKey;

/// <summary>
/// The scheme name and request header used for API key authentication.
/// </summary>
public static class Em2SApiKeyResourceDefaults
{
    /// <summary>
    /// Default value for <see cref="AuthenticationScheme"/>.
    /// </summary>
    public const string AuthenticationScheme = "Em2sApiKey";

    /// <summary>
    /// The name of the header element that contains the apikey.
    /// </summary>
    public const string HeaderName = "X-Api-Key";
}
