/*
 * Stores access tokens in a distributed cache as UTF-8 bytes, keyed by the API key with a fixed
 * prefix. GetPrincipalAsync builds on GetAccessTokenAsync and rebuilds a claims principal from the
 * cached token. SetAccessTokenAsync writes the entry with an absolute expiry that never outlives
 * the token. Reads and writes both go through WithCachePrefix, so their keys match.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using System.Text;

namespace Lordetro.Em2s.Identity.ApiKey.Cache;

internal static class CacheExtensions
{
    internal static readonly string Em2SApiKeyCacheEntryPrefix = "Em2sApiKey_";

    internal static async Task<string> GetAccessTokenAsync(this IDistributedCache cache, string apiKey)
    {
        var value = await cache.GetAsync(apiKey.WithCachePrefix()).ConfigureAwait(false);
        if (value == null)
            return null;

        return Encoding.UTF8.GetString(value);
    }

    internal static async Task<CachedApiKeyPrincipal> GetPrincipalAsync(this IDistributedCache cache, string apiKey)
    {
        var accessToken = await cache.GetAccessTokenAsync(apiKey);
        // A missing entry and a whitespace-only value both count as a cache miss.
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        return new CachedApiKeyPrincipal(ClaimsHelper.BuildPrincipal(accessToken), accessToken);
    }

    internal static async Task SetAccessTokenAsync(this IDistributedCache cache, 
        string apiKey, 
        string accessToken, 
        DateTime tokenExpiration, 
        TimeSpan cacheDuration,
        DateTime now,
        ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            logger.LogDebug("Access token cannot be cached because the api key is null or white spaces", tokenExpiration);
            return;
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            logger.LogDebug("Access token cannot be cached because it is null or white spaces", tokenExpiration);
            return;
        }

        // A token that has already expired is skipped without logging.
        if (tokenExpiration <= now)
            return;

        // With now at 12:00 and a duration of 10 minutes, a token expiring at 12:05 is kept until
        // 12:05, and one expiring at 13:00 is kept until 12:10.
        var expiration = tokenExpiration <= now.Add(cacheDuration) ? tokenExpiration : now.Add(cacheDuration);
        var bytes = Encoding.UTF8.GetBytes(accessToken);
        logger.LogDebug("Setting cache item expiration to {expiration}", expiration);
        await cache.SetAsync(apiKey.WithCachePrefix(), bytes, new()
        {
            AbsoluteExpiration = expiration,
        })
        .ConfigureAwait(false);
    }

    /// <summary>
    /// The prefix keeps these entries apart from other keys in the same cache.
    /// </summary>
    internal static string WithCachePrefix(this string entryKey)
    {
        return Em2SApiKeyCacheEntryPrefix + entryKey;
    }
}
