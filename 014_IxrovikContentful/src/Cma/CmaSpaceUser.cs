namespace Ixrovik.Contentful.Cma;

using System.Linq;

/// <summary>
/// A member of the current Space.
/// </summary>
/// <param name="Id">The user <c>sys.id</c>.</param>
/// <param name="FirstName">The user first name, or <see langword="null" /> when absent.</param>
/// <param name="LastName">The user last name, or <see langword="null" /> when absent.</param>
/// <param name="AvatarUrl">The user avatar URL, or <see langword="null" /> when absent.</param>
public record CmaSpaceUser(string Id, string? FirstName, string? LastName, string? AvatarUrl)
{
    /// <summary>
    /// Gets the name built from the available name parts.
    /// </summary>
    public string? DisplayName
    {
        get
        {
            // Null and whitespace-only parts are dropped before joining, so a missing first name
            // gives "Smith" with no leading space; both missing joins to an empty string.
            string? displayName = string.Join(' ', new[] { FirstName, LastName }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
            // An empty join becomes null, so callers never see an empty display name.
            return displayName.Length > 0 ? displayName : null;
        }
    }
}
