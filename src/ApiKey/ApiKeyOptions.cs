using System;
using Microsoft.Extensions.Options;

namespace Lordetro.Em2s.Identity.ApiKey;

/// <summary>
/// The options to use when using the EM2S identity server and configured api key support
/// </summary>
public class ApiKeyAuthenticatorOptions
{
    /// <summary>
    /// The URL of the remote EM2S identity server. This is mandatory and will be copied from the ApiEm2sIdentityServerOptions
    /// </summary>
    internal string Authority { get; set; }

    /// <summary>
    /// The name of the api to be authenticated. This is mandatory and will be copied from the ApiEm2sIdentityServerOptions
    /// </summary>
    internal string ClientId { get; set; }

    /// <summary>
    /// The secret of the api to be authenticated. This is mandatory and will be copied from the ApiEm2sIdentityServerOptions
    /// </summary>
    internal string ClientSecret { get; set; }
}

/// <summary>
/// A validator for ApiKeyAuthenticatorOptions
/// </summary>
internal class ApiKeyAuthenticatorOptionsPostConfigureOptions : IPostConfigureOptions<ApiKeyAuthenticatorOptions>
{
    /// <summary>
    /// The error message to use when the provided authority is not valid
    /// </summary>
    public const string AuthorityMissingErrorMessage = "The ApiKeyAuthenticatorOptions.Authority property is mandatory and cannot be null or white spaces";

    /// <summary>
    /// The error message to use when the provided client id is not valid
    /// </summary>
    public const string ClientIdMissingErrorMessage = "The ApiKeyAuthenticatorOptions.ClientId property is mandatory and cannot be null or white spaces";

    /// <summary>
    /// The error message to use when the provided client secret is not valid
    /// </summary>
    public const string ClientSecretMissingErrorMessage = "The ApiKeyAuthenticatorOptions.ClientSecret property is mandatory and cannot be null or white spaces";

    /// <inheritdoc />
    public void PostConfigure(string name, ApiKeyAuthenticatorOptions options)
    {
        // Runs after every configure step, so a missing value fails when the options are first
        // resolved, not when a request is made.
        if (string.IsNullOrWhiteSpace(options.Authority)) throw new ArgumentException(AuthorityMissingErrorMessage);

        if (string.IsNullOrWhiteSpace(options.ClientId)) throw new ArgumentException(ClientIdMissingErrorMessage);

        if (string.IsNullOrWhiteSpace(options.ClientSecret)) throw new ArgumentException(ClientSecretMissingErrorMessage);
    }
}
