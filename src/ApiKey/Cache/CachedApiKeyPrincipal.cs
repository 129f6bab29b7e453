/*
 * Pairs a claims principal with the access token it was built from, so that a cache hit returns
 * both.
 */
using System.Security.Claims;

namespace Lordetro.Em2s.Identity.ApiKey.Cache;

internal class CachedApiKeyPrincipal
{
    internal CachedApiKeyPrincipal(ClaimsPrincipal principal, string accessToken)
    {
        Principal = principal;
        AccessToken = accessToken;
    }

    public ClaimsPrincipal Principal { get; }
    public string AccessToken { get; }
}
