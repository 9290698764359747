/*
 * Fixed route strings for authentication endpoints, each under /ixrovik, plus one response header
 * name.
 */
namespace Ixrovik.Server.Security;

public static class IxrovikAuthPaths
{
    public const string Login = "/ixrovik/auth/login";
    /// <summary>
    /// Adds one more segment to the Login path, so code that matches on path prefixes will also
    /// match this route under Login.
    /// </summary>
    public const string OidcLogin = "/ixrovik/auth/login/oidc";
    public const string Logout = "/ixrovik/auth/logout";
    public const string ChangePassword = "/ixrovik/auth/change-password";
    public const string Setup = "/ixrovik/auth/setup";
    public const string Landing = "/ixrovik";
    public const string Config = "/ixrovik/config";

    /// <summary>
    /// A header name, not a route, unlike the other constants.
    /// </summary>
    public const string LoginUrlHeader = "X-Ixrovik-Login-Url";
}
