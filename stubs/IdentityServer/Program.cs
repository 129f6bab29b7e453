// A plain stand-in for the EM2S identity server, which can't be had here. It serves only what the
// Lordetro.Em2s.Identity library calls: discovery, the signing keys, the token endpoint (grants
// client_credentials and em2s_api_key) and introspection of reference tokens. Its clients, API
// resource and API keys come from appsettings.json; the signing key and the reference tokens live in
// memory until it stops. It is not the real server.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("IdentityServerStub").Get<StubSettings>();
var signingKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var referenceTokens = new ConcurrentDictionary<string, IssuedToken>();
var app = builder.Build();

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
{
    var issuer = Issuer(request);
    return Results.Json(new
    {
        issuer,
        jwks_uri = $"{issuer}/.well-known/openid-configuration/jwks",
        token_endpoint = $"{issuer}/connect/token",
        introspection_endpoint = $"{issuer}/connect/introspect",
    });
});

app.MapGet("/.well-known/openid-configuration/jwks", () =>
{
    var parameters = signingKey.Rsa.ExportParameters(false);
    return Results.Json(new
    {
        keys = new[]
        {
            new
            {
                kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = signingKey.KeyId,
                e = Base64UrlEncoder.Encode(parameters.Exponent), n = Base64UrlEncoder.Encode(parameters.Modulus),
            },
        },
    });
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var (clientId, clientSecret) = ReadClientCredentials(request, form);
    var client = settings.Clients.FirstOrDefault(c => c.ClientId == clientId && c.Secret == clientSecret);
    if (client == null) return Error("invalid_client", StatusCodes.Status401Unauthorized);

    var grantType = form["grant_type"].ToString();
    if (grantType is not ("client_credentials" or "em2s_api_key")) return Error("unsupported_grant_type");

    var requestedScopes = form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (requestedScopes.Except(client.AllowedScopes).Any()) return Error("invalid_scope");

    var scopes = (requestedScopes.Length > 0 ? requestedScopes : client.AllowedScopes).ToList();
    var claims = new Dictionary<string, object>
    {
        ["iss"] = Issuer(request),
        ["aud"] = settings.ApiResource.Name,
        ["client_id"] = client.ClientId,
        ["application"] = client.Application,
    };
    if (grantType == "em2s_api_key")
    {
        var apiKey = settings.ApiKeys.FirstOrDefault(k => k.Key == form["ApiKey"].ToString());
        if (apiKey == null) return Error("invalid_grant");

        foreach (var (type, value) in apiKey.Claims)
        {
            if (type == "scope") scopes.Add(value);
            else claims[type] = value;
        }
    }
    claims["scope"] = scopes.Distinct().ToArray();

    var expires = DateTime.UtcNow.AddSeconds(settings.AccessTokenLifetime);
    string accessToken;
    if (client.ReferenceTokens)
    {
        accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        referenceTokens[accessToken] = new IssuedToken(claims, expires);
    }
    else
    {
        accessToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = claims,
            Expires = expires,
            TokenType = "at+jwt",
            SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256),
        });
    }

    return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = settings.AccessTokenLifetime });
});

app.MapPost("/connect/introspect", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var (name, secret) = ReadClientCredentials(request, form);
    if (name != settings.ApiResource.Name || secret != settings.ApiResource.Secret) return Results.Unauthorized();

    if (!referenceTokens.TryGetValue(form["token"].ToString(), out var token) || token.Expires <= DateTime.UtcNow)
    {
        return Results.Json(new { active = false });
    }

    var response = new Dictionary<string, object>(token.Claims)
    {
        ["active"] = true,
        ["exp"] = new DateTimeOffset(token.Expires).ToUnixTimeSeconds(),
        ["scope"] = string.Join(' ', (string[])token.Claims["scope"]),
    };
    return Results.Json(response);
});

app.Run();

static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

static IResult Error(string error, int statusCode = StatusCodes.Status400BadRequest) => Results.Json(new { error }, statusCode: statusCode);

// The client's credentials come from the Basic header, whose parts are form-encoded, else from the form.
static (string, string) ReadClientCredentials(HttpRequest request, IFormCollection form)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        return (form["client_id"].ToString(), form["client_secret"].ToString());
    }

    var parts = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..])).Split(':', 2);
    return (WebUtility.UrlDecode(parts[0]), WebUtility.UrlDecode(parts.ElementAtOrDefault(1)));
}

record IssuedToken(Dictionary<string, object> Claims, DateTime Expires);

class StubSettings
{
    public int AccessTokenLifetime { get; set; } = 3600;
    public ApiResourceSettings ApiResource { get; set; }
    public List<ClientSettings> Clients { get; set; } = new();
    public List<ApiKeySettings> ApiKeys { get; set; } = new();
}

class ApiResourceSettings
{
    public string Name { get; set; }
    public string Secret { get; set; }
}

class ClientSettings
{
    public string ClientId { get; set; }
    public string Secret { get; set; }
    public string Application { get; set; }
    public string[] AllowedScopes { get; set; } = [];
    public bool ReferenceTokens { get; set; }
}

class ApiKeySettings
{
    public string Key { get; set; }
    public Dictionary<string, string> Claims { get; set; } = new();
}
