using System.Net;
using Lordetro.Em2s.Identity.ApiKey;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using static Lordetro.Em2s.Identity.Tests.IdentityServerStubFixture;

namespace Lordetro.Em2s.Identity.Tests;

/// <summary>
/// One test a job of the library, through an API that joins it as example/ does
/// </summary>
[Collection(nameof(IdentityServerStubFixture))]
public class JobTests
{
    private readonly IdentityServerStubFixture stub;

    public JobTests(IdentityServerStubFixture stub)
    {
        this.stub = stub;
    }

    [Fact]
    public async Task JwtAccessTokensAreValidatedAndAuthorizedByApplication()
    {
        // Each test builds and disposes its own API, so the cache and authentication state of one
        // test never carry over to another.
        await using var app = await StartApiAsync(stub.Authority);
        var client = app.GetTestClient();
        var demoToken = await stub.RequestTokenAsync("demo_client", "demo-client-secret");
        var otherToken = await stub.RequestTokenAsync("other_client", "other-client-secret");

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(client, "/me", ("Authorization", $"Bearer {demoToken}"))).StatusCode);
        // The token from other_client is valid but fails the default policy, which checks the
        // caller's application; so the caller gets 403 rather than 401, while the
        // "aunthenticatedusers" policy on the next line accepts it.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(client, "/me", ("Authorization", $"Bearer {otherToken}"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(client, "/authenticated", ("Authorization", $"Bearer {otherToken}"))).StatusCode);

        // Signing keys are fetched over plain http only from this machine.
        await using var remote = await StartApiAsync("http://identity.example");
        // TestServer passes the API's unhandled exception back to the caller, so the refused http
        // authority shows up here as a thrown exception instead of a status code.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SendAsync(remote.GetTestClient(), "/me", ("Authorization", $"Bearer {demoToken}")));
    }

    [Fact]
    public async Task ReferenceTokensAreIntrospected()
    {
        await using var app = await StartApiAsync(stub.Authority);
        var client = app.GetTestClient();
        var referenceToken = await stub.RequestTokenAsync("demo_reference_client", "demo-reference-secret");

        // A JWT always has dots between its parts, so a dotless token proves this client gets a
        // reference token, and the 200 that follows can only come from introspection.
        Assert.DoesNotContain('.', referenceToken);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(client, "/me", ("Authorization", $"Bearer {referenceToken}"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(client, "/me", ("Authorization", "Bearer unknownhandle"))).StatusCode);
    }

    [Fact]
    public async Task ApiKeysAreExchangedForTheirUser()
    {
        await using var app = await StartApiAsync(stub.Authority);
        var client = app.GetTestClient();

        var success = await SendAsync(client, "/me", ("X-Api-Key", "alice-api-key"));
        Assert.Equal("alice", await success.Content.ReadAsStringAsync());

        var failure = await SendAsync(client, "/me", ("X-Api-Key", "wrong-key"));
        Assert.Equal(HttpStatusCode.Unauthorized, failure.StatusCode);
        // NonValidated gives the header values as sent, so the check also fixes their order and
        // count.
        Assert.Equal(
            new[] { "Authorization: Em2sApiKey", "X-Api-Key: {API key value}", "charset=\"UTF-8\"" },
            failure.Headers.NonValidated["WWW-Authenticate"]);
    }

    [Fact]
    public async Task ApiKeyResultsAreCachedAndUsedWithoutTheServer()
    {
        await using var app = await StartApiAsync(stub.Authority);
        await SendAsync(app.GetTestClient(), "/me", ("X-Api-Key", "bob-api-key"));
        // The entry key is the API key prefixed with "Em2sApiKey_", and it exists only after a
        // successful exchange.
        var cachedToken = await app.Services.GetRequiredService<IDistributedCache>().GetAsync("Em2sApiKey_bob-api-key");
        Assert.NotNull(cachedToken);

        // Copying the entry into an API that has no reachable server proves that a cache hit skips
        // the token endpoint.
        await using var offline = await StartApiAsync(FreeAddress());
        await offline.Services.GetRequiredService<IDistributedCache>().SetAsync("Em2sApiKey_bob-api-key", cachedToken);
        var response = await SendAsync(offline.GetTestClient(), "/me", ("X-Api-Key", "bob-api-key"));
        Assert.Equal("bob", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ApiKeyAuthenticatorFromTheAppsServices()
    {
        await using var app = await StartApiAsync(stub.Authority);
        var authenticator = app.Services.GetRequiredService<IApiKeyAuthenticator>();

        var before = DateTime.UtcNow;
        var result = await authenticator.AuthenticateAsync("alice-api-key");
        Assert.Equal("alice", result.User.Identity.Name);
        Assert.NotEmpty(result.UserAccessToken);
        // The authentication clock counts whole seconds.
        Assert.InRange(result.Expiration, before.AddSeconds(3600 - 1), DateTime.UtcNow.AddSeconds(3600));

        Assert.Equal(ApiKeyAuthenticator.FailureAtAuthenticatingApiKeyErrorMessage, (await authenticator.AuthenticateAsync("wrong-key")).ErrorMessage);
        // A blank key throws instead of giving an error result, unlike a wrong key.
        await Assert.ThrowsAsync<ArgumentNullException>(() => authenticator.AuthenticateAsync(" "));

        await using var offline = await StartApiAsync(FreeAddress());
        var error = await offline.Services.GetRequiredService<IApiKeyAuthenticator>().AuthenticateAsync("alice-api-key");
        // With nothing listening, the failure comes at discovery, before any token request.
        Assert.Equal(ApiKeyAuthenticator.DiscoveryDocumentNotFoundErrorMessage, error.ErrorMessage);
    }

    [Fact]
    public void InvalidOptionsThrowWithTheirMessages()
    {
        // No IDistributedCache is registered, so the error only appears when the scheme's named
        // options are resolved and post-configured.
        var services = new ServiceCollection().AddEm2sIdentityResource(new IdentityServerResourceOptions
        {
            Authority = new Uri("http://127.0.0.1"), ApplicationName = "demo", ApplicationSecret = "demo-secret",
        });
        var withoutCache = Assert.Throws<ArgumentException>(() => services.BuildServiceProvider()
            .GetRequiredService<IOptionsMonitor<Em2SApiKeyAuthenticationOptions>>().Get(Em2SApiKeyResourceDefaults.AuthenticationScheme));
        Assert.Equal(Em2SApiKeyAuthenticationPostConfigureOptions.CachingEnabledWithoutCacheServiceConfiguredErrorMessage, withoutCache.Message);

        var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
        // A cache is supplied here, so the only fault left is the duration; zero gets the same
        // message as a negative one.
        var zeroDuration = Assert.Throws<ArgumentException>(() => new Em2SApiKeyAuthenticationPostConfigureOptions(cache)
            .PostConfigure(null, new Em2SApiKeyAuthenticationOptions { CacheDuration = TimeSpan.Zero }));
        Assert.Equal(Em2SApiKeyAuthenticationPostConfigureOptions.CachingEnabledWithNegativeCacheDurationConfiguredErrorMessage, zeroDuration.Message);

        var authenticatorOptions = new ApiKeyAuthenticatorOptionsPostConfigureOptions();
        // A factory gives each case a fresh valid instance, so exactly one setting is wrong per
        // case.
        var valid = new Func<ApiKeyAuthenticatorOptions>(() => new() { Authority = "http://127.0.0.1", ClientId = "demo_apikey", ClientSecret = "demo-secret" });
        foreach (var (change, message) in new (Action<ApiKeyAuthenticatorOptions>, string)[]
        {
            (o => o.Authority = " ", ApiKeyAuthenticatorOptionsPostConfigureOptions.AuthorityMissingErrorMessage),
            (o => o.ClientId = null, ApiKeyAuthenticatorOptionsPostConfigureOptions.ClientIdMissingErrorMessage),
            (o => o.ClientSecret = "", ApiKeyAuthenticatorOptionsPostConfigureOptions.ClientSecretMissingErrorMessage),
        })
        {
            var options = valid();
            change(options);
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => authenticatorOptions.PostConfigure(null, options)).Message);
        }
    }
}
