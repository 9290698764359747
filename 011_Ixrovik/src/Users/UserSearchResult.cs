#nullable disable
namespace Ixrovik.Users;

/// <summary>A user found by a user search.</summary>
public class UserSearchResult
{
    /// <summary>
    /// Plain settable values; this type does no filling or checking.
    /// </summary>
    public string UserName { get; set; }

    public string DisplayName { get; set; }

    public string Email { get; set; }
}
