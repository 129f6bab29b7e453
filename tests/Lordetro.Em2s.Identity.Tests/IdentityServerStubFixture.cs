using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Claims;
using IdentityModel.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lordetro.Em2s.Identity.Tests;

/// <summary>
/// Starts the identity server stand-in from stubs/ in this process, on a free loopback port, and
/// hosts APIs that use the library as example/ does.
/// </summary>
public sealed class IdentityServerStubFixture
{
    public IdentityServerStubFixture()
    {
        Authority = FreeAddress();
        var entryPoint = Assembly.Load("IdentityServer").EntryPoint;
        var args = new[] { "--urls", Authority, "--contentRoot", AppContext.BaseDirectory };
        _ = Task.Run(() => entryPoint.Invoke(null, new object[] { args }));

        using var client = new HttpClient();
        // Up to 100 failed tries each sleep 100 ms, about ten seconds in all; the next failure's
        // HttpRequestException escapes the filter and fails the fixture.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                client.GetStringAsync($"{Authority}/.well-known/openid-configuration").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Authority { get; }

    /// <summary>
    /// A loopback address where nothing listens once this returns
    /// </summary>
    public static string FreeAddress()
    {
        // Port 0 lets the system choose an unused port, which Stop releases again.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public static Task<HttpResponseMessage> SendAsync(HttpClient client, string path, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        // TryAddWithoutValidation lets malformed values such as "Bearer not a token" or a blank
        // key reach the API unchanged.
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        return client.SendAsync(request);
    }

    public async Task<string> RequestTokenAsync(string clientId, string clientSecret)
    {
        using var client = new HttpClient();
        var response = await client.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
        {
            Address = $"{Authority}/connect/token",
            ClientId = clientId,
            ClientSecret = clientSecret,
        });
        return response.AccessToken;
    }

    /// <summary>
    /// An API of application "demo", configured in memory, with the example's two endpoints and one
    /// that tells what the default scheme made of the request
    /// </summary>
    public static async Task<WebApplication> StartApiAsync(string authority, bool withCache = true)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["IdentityServer:Authority"] = authority,
            ["IdentityServer:ApplicationName"] = "demo",
            ["IdentityServer:ApplicationSecret"] = "demo-secret",
        });
        // Without this, the API key cache, which is on by default, has no IDistributedCache, and
        // resolving the options throws.
        if (withCache) builder.Services.AddDistributedMemoryCache();
        builder.Services.AddEm2sIdentityResource(builder.Configuration);

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapGet("/me", (ClaimsPrincipal user) => user.Identity.Name ?? "").RequireAuthorization();
        app.MapGet("/authenticated", (ClaimsPrincipal user) => user.Identity.Name ?? "").RequireAuthorization("aunthenticatedusers");
        app.MapGet("/result", async (HttpContext context) =>
        {
            var result = await context.AuthenticateAsync();
            // None is checked first, so "none" means that no scheme found credentials, as opposed
            // to a failure.
            return result.None ? "none" : result.Failure?.Message ?? result.Principal.Identity.Name;
        });
        await app.StartAsync();
        return app;
    }
}

[CollectionDefinition(nameof(IdentityServerStubFixture))]
public class IdentityServerStubCollection : ICollectionFixture<IdentityServerStubFixture>
{
}
