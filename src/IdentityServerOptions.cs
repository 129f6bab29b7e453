namespace Lordetro.Em2s.Identity;

/// <summary>
/// The settings to reach the remote EM2S identity server
/// </summary>
public class IdentityServerOptions
{
    /// <summary>
    /// The URL of the remote EM2S identity server
    /// </summary>
    public Uri Authority { get; set; }
}
