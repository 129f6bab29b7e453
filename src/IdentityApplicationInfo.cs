namespace Lordetro.Em2s.Identity;

/// <summary>
/// The names under which the EM2S identity server knows an application, all built from its name
/// </summary>
public class IdentityApplicationInfo
{
    private IdentityApplicationInfo(string name)
    {
        Name = name;
    }

    /// <summary>
    /// The name of the application, the value of the "application" claim
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The name of the API resource: the audience of its access tokens and its introspection client id
    /// </summary>
    public string ApiResourceName => $"{Name}_api";

    /// <summary>
    /// The scope that the application's callers must hold
    /// </summary>
    public string ApiResourceScopeName => $"{Name}_scope";

    /// <summary>
    /// The client id used to exchange API keys at the token endpoint
    /// </summary>
    public string ApiKeyClientId => $"{Name}_apikey";

    /// <summary>
    /// Gets the names of the given application
    /// </summary>
    public static IdentityApplicationInfo Get(string applicationName) => new(applicationName);
}
