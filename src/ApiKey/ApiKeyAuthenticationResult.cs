using System;
using System.Security.Claims;

namespace Lordetro.Em2s.Identity.ApiKey;
/// <summary>
/// Represents the result of an API key authentication.
/// </summary>
public class ApiKeyAuthenticationResult
{
    /// <summary>
    /// A success result; HasError stays false. Expiration is expected in UTC because
    /// IsAuthenticated compares it against a UTC time.
    /// </summary>
    public ApiKeyAuthenticationResult(ClaimsPrincipal user, string apiKey, string userAccessToken, DateTime expiration)
    {
        User = user;
        ApiKey = apiKey;
        UserAccessToken = userAccessToken;
        Expiration = expiration;
    }
    /// <summary>
    /// An error result leaves User null, so IsAuthenticated is always false for it.
    /// </summary>
    private ApiKeyAuthenticationResult(string errorMessage)
    {
        HasError = true;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// An instance of <see cref="ClaimsPrincipal"/> in case of a successful authentication process,
    /// based on the access token provided by the remote identity server. 
    /// </summary>
    public ClaimsPrincipal User { get; }
    /// <summary>
    /// The API key from which this instance has been generated
    /// </summary>
    public string ApiKey { get; }

    /// <summary>
    /// The user access token returned from the remote identity server, based on the provided api key
    /// </summary>
    public string UserAccessToken { get; }

    /// <summary>
    /// The instant of time in which this api authentication result expires
    /// </summary>
    public DateTime Expiration { get; }

    /// <summary>
    /// A boolean flag indicating whether or not there is an authentication error
    /// </summary>
    public bool HasError { get; }

    /// <summary>
    /// The authentication error, if any.
    /// </summary>
    public string ErrorMessage { get; }

    public static ApiKeyAuthenticationResult CreateError(string errorMessage) => new(errorMessage);

    /// <summary>
    /// The comparison is strict: a result whose expiration equals the given time counts as expired.
    /// </summary>
    public bool IsAuthenticated(DateTime time)
    {
        return User != null && time < Expiration;
    }
}
