/*
 * Registers API-key authentication. The configuration overload reads the identity resource options
 * and passes them to the options overload. That overload registers a typed HTTP client for the
 * authenticator and post-configure hooks for both option types, fills the authenticator options
 * from the identity settings, and adds the handler under the API-key scheme.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Lordetro.Em2s.Identity.ApiKey.Cache;

namespace Lordetro.Em2s.Identity.ApiKey;

public static class ApiKeyAuthenticationExtensions
{
    public static AuthenticationBuilder AddEm2SApiKey(this AuthenticationBuilder authenticationBuilder, IConfiguration configuration)
    {
        var identityServerOptions = configuration.GetIdentityResourceOptions();

        return authenticationBuilder.AddEm2SApiKey(identityServerOptions);
    }

    public static AuthenticationBuilder AddEm2SApiKey(this AuthenticationBuilder authenticationBuilder, IdentityServerResourceOptions identityServerOptions)
    {
        authenticationBuilder.Services.AddHttpClient<IApiKeyAuthenticator, ApiKeyAuthenticator>();
        authenticationBuilder.Services.AddSingleton<IPostConfigureOptions<Em2SApiKeyAuthenticationOptions>, Em2SApiKeyAuthenticationPostConfigureOptions>();
        authenticationBuilder.Services.AddSingleton<IPostConfigureOptions<ApiKeyAuthenticatorOptions>, ApiKeyAuthenticatorOptionsPostConfigureOptions>();
        // This delegate runs when the options are first resolved, and it reads the
        // identityServerOptions captured at registration.
        authenticationBuilder.Services.Configure<ApiKeyAuthenticatorOptions>(options =>
        {
            options.Authority = identityServerOptions.Authority.ToString();
            // The client id is looked up by application name rather than read directly from the
            // options.
            options.ClientId = IdentityApplicationInfo.Get(identityServerOptions.ApplicationName).ApiKeyClientId;
            options.ClientSecret = identityServerOptions.ApplicationSecret;
        });

        return authenticationBuilder.AddScheme<Em2SApiKeyAuthenticationOptions, Em2SApiKeyAuthenticationHandler>(Em2SApiKeyResourceDefaults.AuthenticationScheme, options =>
        {
            // A zero or negative duration disables caching, while a duration of five minutes
            // enables it with five-minute entries.
            options.EnableCache = identityServerOptions.ApiKey.CacheDuration > TimeSpan.Zero;
            options.CacheDuration = identityServerOptions.ApiKey.CacheDuration;
        });
    }
}
