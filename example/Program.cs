// The library's one short example: an API that accepts the EM2S identity server's callers (JWT and
// reference tokens, and API keys in X-Api-Key) and authorizes them with the library's policies.
using System.Security.Claims;
using Lordetro.Em2s.Identity;

var builder = WebApplication.CreateBuilder(args);
// The API key cache is on by default and keeps its entries in the app's IDistributedCache.
builder.Services.AddDistributedMemoryCache();
builder.Services.AddEm2sIdentityResource(builder.Configuration);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();

// The default policy: the application's scope and name are required.
app.MapGet("/me", (ClaimsPrincipal user) => new
{
    name = user.Identity?.Name,
    claims = user.Claims.Select(c => new { c.Type, c.Value }),
}).RequireAuthorization();

// Any authenticated caller, of any application.
app.MapGet("/authenticated", (ClaimsPrincipal user) => new { name = user.Identity?.Name })
    .RequireAuthorization("aunthenticatedusers");

app.Run();
