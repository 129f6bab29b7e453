using Microsoft.Extensions.Configuration;

namespace Lordetro.Em2s.Identity;

/// <summary>
/// Reads the identity server settings from the application's configuration
/// </summary>
public static class IdentityConfigurationExtensions
{
    /// <summary>
    /// The name of the configuration section holding the <see cref="IdentityServerResourceOptions"/>
    /// </summary>
    public const string IdentityServerSectionName = "IdentityServer";

    /// <summary>
    /// Binds the "IdentityServer" section to a new instance of <see cref="IdentityServerResourceOptions"/>
    /// </summary>
    public static IdentityServerResourceOptions GetIdentityResourceOptions(this IConfiguration configuration)
    {
        var options = new IdentityServerResourceOptions();
        configuration.GetSection(IdentityServerSectionName).Bind(options);

        return options;
    }
}
