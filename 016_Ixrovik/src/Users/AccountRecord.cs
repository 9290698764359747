using System;

namespace Ixrovik.Users;

/// <summary>
/// One row of the account directory - everything a companion <c>*Id</c> column
/// may carry for one account.
/// </summary>
public sealed class AccountRecord
{
    public AccountRecord(string id, string userName, string displayName, string email)
    {
        // Id and user name are required; a null for either throws rather than building a partial
        // record.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        UserName = userName ?? throw new ArgumentNullException(nameof(userName));
        // A blank display name falls back to the part after the last backslash, e.g.
        // "ixrovik\Ann" gives "Ann".
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? AccountNames.LocalName(userName) : displayName;
        // A blank email is stored as null, so callers test only for null.
        Email = string.IsNullOrWhiteSpace(email) ? null : email;
    }

    /// <summary>The stable identifier: the login's subject, or the name itself where names are ids.</summary>
    public string Id { get; }

    public string UserName { get; }

    public string DisplayName { get; }

    public string Email { get; }
}
