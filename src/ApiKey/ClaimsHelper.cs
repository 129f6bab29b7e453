using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Lordetro.Em2s.Identity.ApiKey;

/// <summary>
/// Builds the user of an API key from the access token that the identity server returned for it
/// </summary>
internal static class ClaimsHelper
{
    /// <summary>
    /// The token's claims are read as they are, with no validation: it comes straight from the
    /// token endpoint. Name and role claims are "name" and "role", as in the JWT scheme.
    /// </summary>
    internal static ClaimsPrincipal BuildPrincipal(string accessToken)
    {
        var token = new JsonWebToken(accessToken);
        var identity = new ClaimsIdentity(token.Claims, Em2SApiKeyResourceDefaults.AuthenticationScheme, "name", "role");

        return new ClaimsPrincipal(identity);
    }
}
