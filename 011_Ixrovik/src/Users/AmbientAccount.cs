#nullable disable
namespace Ixrovik.Users;

/// <summary>
/// An account reduced to the values used in editing provenance. Obtained from
/// <see cref="AmbientAccounts.Describe"/>.
/// </summary>
internal sealed class AmbientAccount
{
    /// <summary>
    /// Describe passes empty strings for a missing Email or FullName. Name and SubjectStamp may
    /// still be null.
    /// </summary>
    public AmbientAccount(
        string name, string email, string fullName, bool isAdministrator, string subjectStamp)
    {
        Name = name;
        Email = email;
        FullName = fullName;
        IsAdministrator = isAdministrator;
        SubjectStamp = subjectStamp;
    }

    /// <summary>The login name.</summary>
    public string Name { get; }

    /// <summary>The mail address, empty when unknown.</summary>
    public string Email { get; }

    /// <summary>The display name, empty when unknown.</summary>
    public string FullName { get; }

    /// <summary>
    /// Taken as reported by the user, without the authentication check that
    /// AmbientUserContextAdapter applies.
    /// </summary>
    public bool IsAdministrator { get; }

    /// <summary>The account's subject identifier.</summary>
    public string SubjectStamp { get; }
}
