namespace Lordetro.Em2s.Identity;

/// <summary>
/// Scheme names for bearer-token authentication, chosen by whether tokens are checked locally as
/// JWTs or through introspection.
/// </summary>
public static class Em2sIdentityResourceDefaults
{
    /// <summary>
    /// Default value for <see cref="AuthenticationScheme"/>.
    /// </summary>
    public const string AuthenticationScheme = "Em2sBearerJwt";

    /// <summary>
    /// Default value for <see cref="AuthenticationScheme"/>, used when using the introspection endpoint.
    /// </summary>
    public const string IntrospectionAuthenticationScheme = "Em2sBearerIntrospection";
}
