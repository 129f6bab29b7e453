using System;
using System.Linq;
using IdentityModel.AspNetCore.OAuth2Introspection;
using IdentityModel.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Lordetro.Em2s.Identity.ApiKey;

namespace Lordetro.Em2s.Identity
{
    /// <summary>
    /// Provides extension methods for configuring EM2S identity services.
    /// </summary>
    public static class IdentityServicesExtension
    {
        /// <summary>
        /// Adds EM2S identity resource configuration to the service collection.
        /// </summary>
        /// <param name="services">The service collection to add the configuration to.</param>
        /// <param name="configuration">The configuration to use for retrieving identity resource options.</param>
        /// <param name="setupAction">Optional action to customize the identity resource options.</param>
        /// <returns>The updated service collection.</returns>
        public static IServiceCollection AddEm2sIdentityResource(this IServiceCollection services, IConfiguration configuration, Action<IdentityServerResourceOptions> setupAction = null)
        {
            // Options come from configuration first, so the setup action runs last and can
            // override any value read there.
            var identityResourceOptions = configuration.GetIdentityResourceOptions();
            setupAction?.Invoke(identityResourceOptions);

            return services.AddEm2sIdentityResource(identityResourceOptions);
        }

        /// <summary>
        /// Adds EM2S identity resource configuration to the service collection.
        /// </summary>
        /// <param name="services">The service collection to add the configuration to.</param>
        /// <param name="resourceOptions">The identity resource options to use.</param>
        /// <returns>The updated service collection.</returns>
        public static IServiceCollection AddEm2sIdentityResource(this IServiceCollection services, IdentityServerResourceOptions resourceOptions)
        {
            // The options instance is registered as a singleton so other services receive the same
            // object used to build the schemes. "Em2sBearerJwt" becomes the default scheme and is
            // the entry point that forwards to the other schemes.
            services
                .AddSingleton(resourceOptions)
                .AddAuthentication(Em2sIdentityResourceDefaults.AuthenticationScheme)
                .AddEm2sIdentityResource(resourceOptions);

            // Authorization is registered after authentication; the default policy depends on
            // claims produced by whichever scheme handled the request.
            services.AddEm2sAuthorization(resourceOptions);

            return services;
        }

        /// <summary>
        /// Adds EM2S identity resource configuration to the authentication builder.
        /// </summary>
        /// <param name="builder">The authentication builder to add the configuration to.</param>
        /// <param name="resourceOptions">The identity resource options to use.</param>
        /// <returns>The updated authentication builder.</returns>
        private static AuthenticationBuilder AddEm2sIdentityResource(this AuthenticationBuilder builder, IdentityServerResourceOptions resourceOptions)
        {
            // The application info is resolved once here and shared by the JWT audience and the
            // introspection client id, so both use the same api resource name.
            var application = IdentityApplicationInfo.Get(resourceOptions.ApplicationName);

            /* JWT authentication for access tokens */
            builder.AddJwtBearer(Em2sIdentityResourceDefaults.AuthenticationScheme, options =>
            {
                options.Authority = resourceOptions.Authority.ToString();
                // Metadata and signing keys are fetched over HTTPS; an http authority is accepted
                // only on this machine (loopback).
                options.RequireHttpsMetadata = !resourceOptions.Authority.IsLoopback;

                options.Audience = application.ApiResourceName;

                // Only tokens whose type header is "at+jwt" are accepted, which rejects other JWTs
                // such as identity tokens.
                options.TokenValidationParameters.ValidTypes = new[] { "at+jwt" };
                options.TokenValidationParameters.ClockSkew = resourceOptions.JwtValidationClockSkew;

                // With claim mapping turned off, claims keep their short names, so "name", "role",
                // "scope" and "application" match the claim types the policies check.
                options.MapInboundClaims = false;
                options.TokenValidationParameters.NameClaimType = "name";
                options.TokenValidationParameters.RoleClaimType = "role";

                // Every request enters through this scheme; the selector can hand it on to
                // introspection or the api key scheme before any JWT validation runs.
                options.ForwardDefaultSelector = CustomForwardDefaultSelector();
            });

            /* Reference Token Authentication */
            builder.AddOAuth2Introspection(Em2sIdentityResourceDefaults.IntrospectionAuthenticationScheme, options =>
            {
                options.Authority = resourceOptions.Authority.ToString();
                options.ClientId = application.ApiResourceName;
                options.ClientSecret = resourceOptions.ApplicationSecret;
                // Discovery and introspection need HTTPS, except for an authority on loopback.
                options.DiscoveryPolicy = new DiscoveryPolicy { RequireHttps = !resourceOptions.Authority.IsLoopback };

                // A zero or negative cache duration turns introspection caching off, so every
                // opaque token is checked with the server.
                options.EnableCaching = resourceOptions.ReferenceTokenCacheDuration > TimeSpan.Zero;
                options.CacheDuration = resourceOptions.ReferenceTokenCacheDuration;
            });

            // API-Key token Authentication
            builder.AddEm2SApiKey(resourceOptions);

            return builder;
        }

        /// <summary>
        /// Adds EM2S identity resource authorization configuration to the service collection.
        /// </summary>
        /// <param name="services">The service collection to add the configuration to.</param>
        /// <param name="resourceOptions">The identity resource options to use.</param>
        /// <returns>The updated service collection.</returns>
        private static IServiceCollection AddEm2sAuthorization(this IServiceCollection services, IdentityServerResourceOptions resourceOptions)
        {
            var application = IdentityApplicationInfo.Get(resourceOptions.ApplicationName);

            services.AddAuthorization(options =>
            {
                // The default policy needs both the api scope and an "application" claim equal to
                // this application's name. A valid token issued for another application is
                // therefore rejected.
                options.DefaultPolicy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .RequireClaim("scope", application.ApiResourceScopeName)
                    .RequireClaim("application", application.Name)
                    .Build();

                // "apipolicy" is the default policy registered under a name. "aunthenticatedusers"
                // asks only for authentication, with no scope or application check; endpoints
                // refer to that name exactly as it is spelled.
                options.AddPolicy("apipolicy", options.DefaultPolicy);
                options.AddPolicy("aunthenticatedusers", policy => policy.RequireAuthenticatedUser());
            });

            return services;
        }

        /// <summary>
        /// Defines a selector function for determining the default forwarding behavior in authentication.
        /// </summary>
        /// <returns>A selector function that determines the default forwarding behavior.</returns>
        private static Func<HttpContext, string> CustomForwardDefaultSelector()
        {
            // A null result keeps the request on the JWT scheme; a scheme name forwards it to that
            // scheme.
            string Select(HttpContext context)
            {
                var (scheme, credential) = context.GetAuthorizationSchemeAndCredential();

                // The scheme is compared case-insensitively, so "bearer" and "Bearer" are handled
                // the same way.
                if (scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
                {
                    // a JWT access token has two dots
                    if (!credential.Contains('.'))
                    {
                        // A bearer credential with no dot cannot be a JWT, so it is treated as an
                        // opaque reference token and checked with the server.
                        return Em2sIdentityResourceDefaults.IntrospectionAuthenticationScheme;
                    }
                }
                else
                {
                    // The X-Api-Key header is examined only when the Authorization scheme is not
                    // Bearer; when a bearer token is also sent, the bearer token wins.
                    var apiKey = context.Request.Headers[Em2SApiKeyResourceDefaults.HeaderName];
                    // Check if the apiKey header is present and use it if it is
                    if (apiKey.Any()) return Em2SApiKeyResourceDefaults.AuthenticationScheme;
                }

                // This result is also reached when there are no credentials or the header is
                // malformed, leaving the JWT scheme to report no result.
                return null;
            }

            return Select;
        }

        /// <summary>
        /// Retrieves the authorization scheme and credential from the HTTP context.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <returns>A tuple containing the authorization scheme and credential.</returns>
        private static (string scheme, string credential) GetAuthorizationSchemeAndCredential(this HttpContext context)
        {
            // Only the first Authorization header value is used.
            var authorization = context.Request.Headers["Authorization"].FirstOrDefault();
            if (string.IsNullOrEmpty(authorization))
            {
                return (string.Empty, string.Empty);
            }

            // Exactly two parts are needed, as in "Bearer abc". A single word or extra parts yield
            // empty strings, and no scheme is forwarded.
            var parts = authorization.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return (string.Empty, string.Empty);
            }

            return (parts[0], parts[1]);
        }
    }
}
