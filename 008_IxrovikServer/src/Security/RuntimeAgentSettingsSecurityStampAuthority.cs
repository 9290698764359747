using System.Security.Cryptography;
using Ixrovik.Settings;

namespace Ixrovik.Server.Security;

/// <summary>
/// Answers the agent-settings security questions from the runtime user store:
/// the subject's current security stamp and whether it may manage agent
/// settings. Unknown or disabled users yield no stamp and no management
/// authorization.
/// </summary>
internal sealed class RuntimeAgentSettingsSecurityStampAuthority : IAgentSettingsSecurityStampAuthority
{
    private readonly RuntimeUserStore _users;

    public RuntimeAgentSettingsSecurityStampAuthority(RuntimeUserStore users)
    {
        _users = users ?? throw new ArgumentNullException(nameof(users));
    }

    public string? GetCurrentSecurityStamp(Ixrovik.Content.ActingSubject subject)
    {
        // A disabled user gets no stamp, the same as an unknown one.
        var record = Resolve(subject);
        return record is null || record.IsDisabled
            ? null
            : record.SecurityStamp.ToString("D");
    }

    public bool CanManageAgentSettings(Ixrovik.Content.ActingSubject subject)
    {
        var record = Resolve(subject);
        if (record is null || record.IsDisabled)
        {
            return false;
        }

        // The built-in administrator account, or the administrators role.
        return record.IsAdministrator
            || (record.RoleNames ?? [])
                .Contains("ixrovik\\Administrators", StringComparer.OrdinalIgnoreCase);
    }

    private RuntimeUserRecord? Resolve(Ixrovik.Content.ActingSubject subject)
    {
        // Only user subjects whose id parses as a GUID are looked up; every other subject resolves
        // to no record.
        if (subject is not { Kind: Ixrovik.Content.ActingSubjectKind.Person } user
            || !Guid.TryParse(user.SubjectId, out var subjectId))
        {
            return null;
        }

        // The interface is synchronous, so the lookup blocks the calling thread until the store
        // answers.
        return _users.FindBySubjectIdAsync(subjectId).ConfigureAwait(false).GetAwaiter().GetResult();
    }
}
