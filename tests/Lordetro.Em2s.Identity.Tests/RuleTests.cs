using System.Net;
using System.Security.Claims;
using Lordetro.Em2s.Identity.ApiKey;
using Lordetro.Em2s.Identity.ApiKey.Cache;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using static Lordetro.Em2s.Identity.Tests.IdentityServerStubFixture;

namespace Lordetro.Em2s.Identity.Tests;

/// <summary>
/// The rules that the jobs rest on: forwarding between the schemes, the expiration of an API key
/// result and the lifetime of its cache entry
/// </summary>
[Collection(nameof(IdentityServerStubFixture))]
public class RuleTests
{
    private readonly IdentityServerStubFixture stub;

    public RuleTests(IdentityServerStubFixture stub)
    {
        this.stub = stub;
    }

    [Fact]
    public async Task RequestsAreForwardedByTheirCredentials()
    {
        await using var app = await StartApiAsync(stub.Authority);
        var client = app.GetTestClient();
        var demoToken = await stub.RequestTokenAsync("demo_client", "demo-client-secret");

        // A bearer token wins over X-Api-Key.
        var both = await SendAsync(client, "/me", ("Authorization", $"Bearer {demoToken}"), ("X-Api-Key", "wrong-key"));
        Assert.Equal(HttpStatusCode.OK, both.StatusCode);

        // A malformed Authorization header is not taken for a bearer token, so X-Api-Key is used.
        var malformed = await SendAsync(client, "/result", ("Authorization", "Bearer not a token"), ("X-Api-Key", "alice-api-key"));
        Assert.Equal("alice", await malformed.Content.ReadAsStringAsync());

        // A blank X-Api-Key gives no result, asking no server.
        await using var offline = await StartApiAsync(FreeAddress());
        var blank = await SendAsync(offline.GetTestClient(), "/result", ("X-Api-Key", " "));
        Assert.Equal("none", await blank.Content.ReadAsStringAsync());
    }

    [Fact]
    public void ApiKeyResultIsAuthenticatedOnlyBeforeItsExpiration()
    {
        var expiration = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var result = new ApiKeyAuthenticationResult(new ClaimsPrincipal(new ClaimsIdentity("test")), "key", "token", expiration);

        Assert.True(result.IsAuthenticated(expiration.AddTicks(-1)));
        Assert.False(result.IsAuthenticated(expiration));
        Assert.False(result.IsAuthenticated(expiration.AddTicks(1)));
        Assert.False(ApiKeyAuthenticationResult.CreateError("error").IsAuthenticated(DateTime.MinValue));
    }

    [Fact]
    public async Task CacheEntryLivesUntilTheEarlierOfTokenExpiryAndCacheDuration()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var clock = new TestClock { UtcNow = now };
        var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions { Clock = clock }));
        var cacheDuration = TimeSpan.FromMinutes(5);

        await cache.SetAccessTokenAsync("long-lived", "token", now.AddMinutes(10), cacheDuration, now, NullLogger.Instance);
        await cache.SetAccessTokenAsync("short-lived", "token", now.AddMinutes(2), cacheDuration, now, NullLogger.Instance);
        // Expired by the caller's clock, though the cache's own clock is a minute behind it.
        clock.UtcNow = now.AddMinutes(-1);
        await cache.SetAccessTokenAsync("expired", "token", now, cacheDuration, now, NullLogger.Instance);
        Assert.Null(await cache.GetAccessTokenAsync("expired"));

        clock.UtcNow = now.AddMinutes(3);
        Assert.Null(await cache.GetAccessTokenAsync("short-lived"));
        Assert.Equal("token", await cache.GetAccessTokenAsync("long-lived"));

        clock.UtcNow = now.AddMinutes(6);
        Assert.Null(await cache.GetAccessTokenAsync("long-lived"));
    }

    private class TestClock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; }
    }
}
