using System;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Lordetro.Em2s.Identity.ApiKey.Cache;
using Lordetro.Em2s.Identity.Authentication.ApiKey;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Primitives;

namespace Lordetro.Em2s.Identity.ApiKey;

/// <summary>
/// The core authentication logic for API key based authentication. This handler gets activated when the HTTP
/// request contains the designated X-Api-Key available
/// </summary>
public class Em2SApiKeyAuthenticationHandler: AuthenticationHandler<Em2SApiKeyAuthenticationOptions>
{
    /// <summary>
    /// The 'WWW-Authenticate' header for unauthorized responses including the scheme details
    /// </summary>
    public static readonly string WwwAuthenticateXApiPart = "X-Api-Key: {API key value}";

    /// <summary>
    /// The 'WWW-Authenticate' header for unauthorized responses including the schema details
    /// </summary>
    public static readonly string WwwAuthenticateHeaderSchemePart = "Authorization: Em2sApiKey";

    /// <summary>
    /// The 'WWW-Authenticate' header for unauthorized responses including the charset details
    /// </summary>
    public static readonly string WwwAuthenticateHeaderChartsetPart = "charset=\"UTF-8\"";

    /// <summary>
    /// The complete 'WWW-Authenticate' header for unauthorized responses, in case of a failed authentication
    /// </summary>
    internal static readonly StringValues WwwAuthenticateMessage = new StringValues(new[] { WwwAuthenticateHeaderSchemePart, WwwAuthenticateXApiPart, WwwAuthenticateHeaderChartsetPart });

    /// <summary>
    /// A constant for the error message to use in case of a failed authentication process
    /// </summary>
    public const string InvalidTokenProvidedErrorMessage = "Invalid API Key provided";

    /// <summary>
    /// A constant for the error message to use when the provided API key has expired
    /// </summary>
    public const string ExpiredTokenErrorMessage = "API Key provided has expired";

    /// <summary>
    /// A constant for the name of the 'WWW-Authenticate' header
    /// </summary>
    public const string WwwAuthenticateHeader = "WWW-Authenticate";

    private readonly IApiKeyAuthenticator apiKeyAuthenticator;
    private readonly IDistributedCache cache;

    /// <summary>
    /// Creates an instance of Em2SApiKeyAuthenticationHandler
    /// </summary>
    /// <param name="options"></param>
    /// <param name="logger"></param>
    /// <param name="encoder"></param>
    /// <param name="clock"></param>
    /// <param name="apiKeyAuthenticator"></param>
    /// <param name="cache">
    /// In case that caching is not required, this parameter can be source as null
    /// </param>
    public Em2SApiKeyAuthenticationHandler(
        IOptionsMonitor<Em2SApiKeyAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ISystemClock clock,
        IApiKeyAuthenticator apiKeyAuthenticator,
        IDistributedCache cache = default) : base(options, logger, encoder, clock)
    {
        this.apiKeyAuthenticator = apiKeyAuthenticator;
        this.cache = cache;
    }

    /// <summary>
    /// Sets the 'WWW-Authenticate' header with <see cref="WwwAuthenticateMessage"/> as its content, and invokes the
    /// base handler for the response error
    /// </summary>
    /// <param name="properties"></param>
    /// <returns></returns>
    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers[WwwAuthenticateHeader] = WwwAuthenticateMessage;

        await base.HandleChallengeAsync(properties);
    }

    /// <summary>
    /// Invokes the implementation by default of the remote identity server, to test if the provided api key is valid
    /// </summary>
    /// <returns>
    /// A failed <see cref="AuthenticateResult"/> in case of no provided api key, or a failed authentication. 
    /// A success result, in case that the API Key provided is valid
    /// </returns>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var cancellationToken = Request.HttpContext.RequestAborted;

        // A missing header gives no result rather than a failure, so other schemes or the
        // challenge can still apply.
        if (!Request.Headers.TryGetValue(Em2SApiKeyResourceDefaults.HeaderName, out StringValues apiKeyValues))
        {
            return AuthenticateResult.NoResult();
        }

        var providedApiKey = apiKeyValues.FirstOrDefault();
        // An empty or whitespace-only first value is treated like a missing header.
        if (apiKeyValues.Count == 0 || string.IsNullOrWhiteSpace(providedApiKey))
        {
            return AuthenticateResult.NoResult();
        }

        // A cache hit skips the call to the identity server. Expiry is not rechecked here, so the
        // lifetime of the cache entry decides how long the hit is accepted.
        var cachedTicket = await AuthenticationUsingCacheAsync(providedApiKey);
        if (cachedTicket != null)
        {
            return AuthenticateResult.Success(cachedTicket);
        }

        var authenticationResult = await apiKeyAuthenticator.AuthenticateAsync(providedApiKey, cancellationToken);
        // All authenticator errors, including discovery failures, show up to the caller as an
        // invalid key.
        if (authenticationResult == null || authenticationResult.HasError)
        {
            return AuthenticateResult.Fail(InvalidTokenProvidedErrorMessage);
        }

        var now = Clock.UtcNow.UtcDateTime;
        // One clock reading is used both for this check and for the cache entry, so they agree.
        if (!authenticationResult.IsAuthenticated(now))
        {
            return AuthenticateResult.Fail(ExpiredTokenErrorMessage);
        }

        // Only results that passed the expiry check are cached.
        await CacheSuccessfulAuthentication(authenticationResult, now);

        return AuthenticateResult.Success(CreateAuthenticationTicket(authenticationResult.User, authenticationResult.UserAccessToken));
    }

    private async Task CacheSuccessfulAuthentication(ApiKeyAuthenticationResult authenticationResult, DateTime now)
    {
        // The cache is optional. When caching is enabled without a cache service, the
        // post-configure step throws before this point is reached.
        if (Options.EnableCache && cache != null)
        {
            await cache.SetAccessTokenAsync(
                authenticationResult.ApiKey,
                authenticationResult.UserAccessToken,
                authenticationResult.Expiration,
                Options.CacheDuration,
                now,
                Logger);
        }
    }

    private async Task<AuthenticationTicket> AuthenticationUsingCacheAsync(string apiKey)
    {
        if (!Options.EnableCache || cache == null) return null;

        var cachedApiKeyPrincipal = await cache.GetPrincipalAsync(apiKey);

        // A miss or an incomplete entry gives null, which sends the request on to the remote
        // authenticator.
        return CreateAuthenticationTicket(cachedApiKeyPrincipal?.Principal, cachedApiKeyPrincipal?.AccessToken);
    }

    private AuthenticationTicket CreateAuthenticationTicket(ClaimsPrincipal principal, string accessToken)
    {
        // A ticket is never built without both a principal and a token.
        if (principal == null || string.IsNullOrWhiteSpace(accessToken)) return null;

        var properties = new AuthenticationProperties();
        // The access token travels with the ticket under "apikey_access_token", so later code can
        // read it back from the authentication properties.
        properties.StoreTokens(new[]
        {
            new AuthenticationToken
            {
                Name = "apikey_access_token",
                Value = accessToken
            }
        });

        return new AuthenticationTicket(principal, properties, Em2SApiKeyResourceDefaults.AuthenticationScheme);
    }
}



/// <summary>
/// The options to use the api key based authentication
/// </summary>
public class Em2SApiKeyAuthenticationOptions: AuthenticationSchemeOptions
{
    /// <summary>
    /// Creates an instance of Em2SApiKeyAuthenticationOptions
    /// </summary>
    public Em2SApiKeyAuthenticationOptions()
    {
        EnableCache = true;
        CacheDuration = Em2SApiKeyDefaults.DefaultCacheDuration;
    }

    /// <summary>
    /// The total duration of the results got from the remote api key identity server, 
    /// after which they will be discarded and the api key value will be revalidated against a new request of authentication.
    /// <br />
    /// It must be a positive value when caching is enabled.
    /// </summary>
    public TimeSpan CacheDuration { get; set; }

    /// <summary>
    /// Defines if caching options should be used. If this value is false, user information will be requested to the remote
    /// identity server in every request.
    /// <br />
    /// By default, it is set to true.
    /// </summary>
    public bool EnableCache { get; set; }
}

/// <summary>
/// Performs post operations after creating an instance of Em2SApiKeyAuthenticationOptions
/// </summary>
internal class Em2SApiKeyAuthenticationPostConfigureOptions : IPostConfigureOptions<Em2SApiKeyAuthenticationOptions>
{
    /// <summary>
    /// The error message to use when the caching has been enabled, but the cache service has not been configured in the service collection
    /// </summary>
    public const string CachingEnabledWithoutCacheServiceConfiguredErrorMessage = "Caching is enabled, but no IDistributedCache is found in the services collection. Please make sure a cache implementation is registered.";

    /// <summary>
    /// The error message to use when the caching has been enabled, and cache service has configured in the service collection, but the duration 
    /// is not valid
    /// </summary>
    public const string CachingEnabledWithNegativeCacheDurationConfiguredErrorMessage = "Caching is enabled, but the caching duration is negative Please setup a positive non null value.";

    private readonly IDistributedCache cache;

    /// <summary>
    /// Creates an instance of Em2SApiKeyAuthenticationPostConfigureOptions
    /// </summary>
    /// <param name="cache">
    /// The cache service reference. If null, the post configuration process will fail in case that the caching has been enabled
    /// </param>
    public Em2SApiKeyAuthenticationPostConfigureOptions(IDistributedCache cache = default)
    {
        this.cache = cache;
    }

    /// <summary>
    /// Performs a validation of the provided options before creating the final instance of <see cref="Em2SApiKeyAuthenticationOptions"/>. Basically
    /// checks the caching configuration options
    /// </summary>
    /// <param name="name">The name of the scheme</param>
    /// <param name="options">The provided options</param>
    public void PostConfigure(string name, Em2SApiKeyAuthenticationOptions options)
    {
        // Caching needs both a registered IDistributedCache and a duration greater than zero; zero
        // is rejected even though the message speaks only of negative values.
        if (options.EnableCache)
        {
            if (cache == null)
            {
                throw new ArgumentException(CachingEnabledWithoutCacheServiceConfiguredErrorMessage);
            }

            if (options.CacheDuration <= TimeSpan.Zero)
            {
                throw new ArgumentException(CachingEnabledWithNegativeCacheDurationConfiguredErrorMessage);
            }
        }
    }
}
