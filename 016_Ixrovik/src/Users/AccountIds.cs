using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Security;

namespace Ixrovik.Users;

/// <summary>
/// Holds the installed account directory.
/// </summary>
public static class AccountIds
{
    /// <summary>
    /// Read and written through Volatile so that an install on one thread is seen by readers on
    /// others without a lock.
    /// </summary>
    private static IAccountIdDirectory _installed;

    /// <summary>
    /// The installed directory, or <c>null</c> where none was installed.
    /// </summary>
    public static IAccountIdDirectory Installed => System.Threading.Volatile.Read(ref _installed);

    /// <summary>
    /// Whether account names are the identifiers right now: no directory is
    /// installed.
    /// </summary>
    public static bool NamesAreIds => Installed == null;

    /// <summary>Installs the directory.</summary>
    public static void Install(IAccountIdDirectory directory)
    {
        System.Threading.Volatile.Write(ref _installed, directory ?? throw new ArgumentNullException(nameof(directory)));
    }

    /// <summary>
    /// Clears the directory, making NamesAreIds true again.
    /// </summary>
    public static void Reset()
    {
        System.Threading.Volatile.Write(ref _installed, null);
    }

    /// <summary>
    /// The installed directory when there is one, the name/id pass-through
    /// (<c>NameIsIdAccountDirectory</c>) when there is not.
    /// </summary>
    public static IAccountIdDirectory For(IContentSubjectResolver subjects)
    {
        // Each call without an installed directory builds a new pass-through, which holds no state
        // beyond the resolver.
        return Installed ?? new NameIsIdAccountDirectory(subjects);
    }

    /// <summary>
    /// Role names to role ids. Blank names are dropped, and a name with no
    /// known id is simply absent from the result.
    /// </summary>
    public static IReadOnlyCollection<string> RoleIdsOf(IReadOnlyCollection<string> roleNames)
    {
        return RoleIdsOf(roleNames, Installed);
    }

    /// <summary>As <see cref="RoleIdsOf(System.Collections.Generic.IReadOnlyCollection{string})"/>, against one instantiated directory.</summary>
    public static IReadOnlyCollection<string> RoleIdsOf(IReadOnlyCollection<string> roleNames, IAccountIdDirectory directory)
    {
        // Nulls and blank names are removed first, so an empty or all-blank input returns an empty
        // array without calling any directory.
        string[] wanted = (roleNames ?? Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
        if (wanted.Length == 0)
        {
            return Array.Empty<string>();
        }

        if (directory == null)
        {
            // No directory: the name is the identifier.
            return wanted;
        }

        // Blocks on the asynchronous lookup, because the property callers are synchronous.
        IReadOnlyDictionary<string, string> ids = directory.ResolveRoleIdsAsync(wanted).GetAwaiter().GetResult();
        // Keeps input order, drops names the directory did not map, and merges ids differing only
        // in case.
        return wanted.Select(name => ids.TryGetValue(name, out string id) ? id : null).Where(id => id != null).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}

/// <summary>
/// The identity space where the account name <i>is</i> the id. Names are
/// checked against the subject resolver when there is one.
/// </summary>
public sealed class NameIsIdAccountDirectory : IAccountIdDirectory
{
    private readonly IContentSubjectResolver _subjects;

    public NameIsIdAccountDirectory(IContentSubjectResolver subjects)
    {
        _subjects = subjects;
    }

    public Task<IReadOnlyDictionary<string, AccountRecord>> FindAccountsAsync(IReadOnlyCollection<string> accountIds, CancellationToken cancellationToken = default)
    {
        Dictionary<string, AccountRecord> found = new Dictionary<string, AccountRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (string id in Distinct(accountIds))
        {
            // When a resolver exists, unknown names are left out of the result instead of being
            // mapped to themselves.
            if (_subjects != null && !_subjects.Exists(id))
            {
                continue;
            }

            ContentSubject described = _subjects?.Describe(id);
            // Without a resolver every id is accepted and its user name is the id itself.
            found[id] = new AccountRecord(id, described?.UserName ?? id, described?.DisplayName, described?.Email);
        }

        return Task.FromResult<IReadOnlyDictionary<string, AccountRecord>>(found);
    }

    public Task<IReadOnlyDictionary<string, string>> ResolveAccountIdsAsync(IReadOnlyCollection<string> userNames, CancellationToken cancellationToken = default)
    {
        Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in Distinct(userNames))
        {
            if (_subjects != null && !_subjects.Exists(name))
            {
                continue;
            }

            found[name] = name;
        }

        return Task.FromResult<IReadOnlyDictionary<string, string>>(found);
    }

    public Task<IReadOnlyDictionary<string, string>> FindRoleNamesAsync(IReadOnlyCollection<string> roleIds, CancellationToken cancellationToken = default)
    {
        // Role ids are role names under this space, so the identity is
        // accepted as-is.
        return Task.FromResult<IReadOnlyDictionary<string, string>>(Distinct(roleIds).ToDictionary(id => id, id => id, StringComparer.OrdinalIgnoreCase));
    }

    public Task<IReadOnlyDictionary<string, string>> ResolveRoleIdsAsync(IReadOnlyCollection<string> roleNames, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyDictionary<string, string>>(Distinct(roleNames).ToDictionary(name => name, name => name, StringComparer.OrdinalIgnoreCase));
    }

    private static IEnumerable<string> Distinct(IReadOnlyCollection<string> values)
    {
        // Trims and deduplicates case-insensitively, so " Ann" and "ann" give one key, the first
        // spelling seen.
        return (values ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
