using System.Security.Claims;

namespace Ixrovik.Server.Security;

/// <summary>Builds the cookie principal of a runtime account; every scheme carries the same claims.</summary>
internal static class RuntimePrincipalFactory
{
    /// <summary>
    /// The identity's name is the stored user name and its authentication type the scheme, which
    /// must match the cookie scheme the principal is signed into.
    /// </summary>
    public static ClaimsPrincipal Create(RuntimeUserRecord user, string authenticationScheme)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, user.UserName),
            new(ClaimTypes.NameIdentifier, user.SubjectId.ToString("D")),
            new("ixrovik:subject_id", user.SubjectId.ToString("D")),
            new("ixrovik:security_stamp", user.SecurityStamp.ToString("D")),
            new(ClaimTypes.GivenName, DisplayNameOf(user.DisplayName, user.UserName)),
            new("ixrovik:is_administrator", user.IsAdministrator ? "true" : "false"),
            new("ixrovik:is_limited_preview", user.IsLimitedPreviewUser ? "true" : "false"),
            new("ixrovik:must_change_password", user.MustChangePassword ? "true" : "false"),
        };
        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            claims.Add(new Claim(ClaimTypes.Email, user.Email));
        }

        foreach (var role in user.RoleNames ?? [])
        {
            claims.Add(new Claim(ClaimTypes.Role, role));
        }

        return new ClaimsPrincipal(new ClaimsIdentity(claims, authenticationScheme, ClaimTypes.Name, ClaimTypes.Role));
    }

    /// <summary>The display name, or the local part of the user name where it is blank ("ixrovik\ann" shows as "ann").</summary>
    public static string DisplayNameOf(string? displayName, string userName)
        => string.IsNullOrWhiteSpace(displayName) ? Ixrovik.Users.AccountNames.LocalName(userName) : displayName;
}
