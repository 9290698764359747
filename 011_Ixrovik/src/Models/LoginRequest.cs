/*
 * Holds the user name and password as plain strings for the login call.
 */
#nullable disable
namespace Ixrovik.Models;

/// <summary>Request body for <c>/api/sitecore/Login/Login</c>.</summary>
[PreserveNames]
public class LoginRequest
{
    public string Username { get; set; }
    public string Password { get; set; }
}
