/*
 * Answers identity and role questions about named users from the user directory, and lets code run
 * as another user by entering the ambient user scope. Each lookup calls the directory
 * synchronously, blocking on its result. The configured security mode shapes denials: Enforce
 * returns the directory's answer, Warn grants while logging what would have been denied, and Off
 * grants silently and also strips roles from described subjects. A disabled account gets no role
 * and no administrator right in every mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

internal sealed class RuntimeContentAccess : IContentSubjectResolver, IActingContextSwitcher
{
    private readonly IUserDirectory _directory;
    private readonly ILogger<RuntimeContentAccess> _logger;
    private readonly RuntimeSecurityMode _mode;

    public RuntimeContentAccess(IUserDirectory directory, IOptions<RuntimeSecurityOptions> options, ILogger<RuntimeContentAccess> logger)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The mode is parsed case-insensitively from EnforceRealIdentity; a missing, null or
        // unrecognized value falls back to Enforce.
        _mode = Enum.TryParse<RuntimeSecurityMode>(options?.Value.EnforceRealIdentity, true, out var mode)
            ? mode : RuntimeSecurityMode.Enforce;
    }

    /// <summary>
    /// Blank names give null; an unknown but non-blank name still gives a subject, marked
    /// authenticated and with no subject id.
    /// </summary>
    public ContentSubject? Describe(string userName) =>
        string.IsNullOrWhiteSpace(userName) ? null : ToSubject(Find(userName), userName);

    public bool Exists(string userName) =>
        !string.IsNullOrWhiteSpace(userName) && Find(userName) is not null;

    public bool IsInRole(string userName, string roleName)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(roleName))
            return false;
        var entry = Find(userName);
        // A disabled account is refused before ApplyDecision runs, so Warn and Off modes cannot
        // grant it a role.
        if (entry?.IsDisabled == true)
            return false;
        var realDecision = entry is not null && entry.RoleNames.Contains(roleName, StringComparer.OrdinalIgnoreCase);
        return ApplyDecision(realDecision, userName, $"role:{roleName}");
    }

    public ContentSubject? Current
    {
        get
        {
            var user = AmbientUserContext.Current;
            // The ambient user's limited-preview flag is not carried into the subject.
            return user is null ? null : new ContentSubject(user.UserName, user.IsAdministrator, user.RoleNames, user.DisplayName, user.Email, user.IsAuthenticated, user.SubjectId);
        }
    }

    public IDisposable Impersonate(ContentSubject subject)
    {
        if (subject is null)
            throw new ArgumentNullException(nameof(subject));
        // The directory's view of the user wins over the passed subject, which is used only when
        // its name is blank; the entered user is never limited-preview.
        var resolved = Describe(subject.UserName) ?? subject;
        return AmbientUserContext.Enter(new AmbientUser(resolved.SubjectId, resolved.UserName,
            resolved.DisplayName, resolved.Email, resolved.IsAuthenticated, resolved.IsAdministrator, false, resolved.RoleNames));
    }

    private UserDirectoryEntry? Find(string userName) =>
        _directory.FindByNameAsync(userName).GetAwaiter().GetResult();

    private ContentSubject ToSubject(UserDirectoryEntry? entry, string userName)
    {
        // A disabled account is described as unauthenticated, non-administrator, roleless and
        // without a subject id.
        if (entry?.IsDisabled == true)
            return new ContentSubject(
                userName,
                false,
                Array.Empty<string>(),
                string.IsNullOrWhiteSpace(entry.DisplayName) ? null : entry.DisplayName,
                string.IsNullOrWhiteSpace(entry.Email) ? null : entry.Email,
                false,
                null);

        // Example: in Warn mode a non-administrator comes back with isAdmin true, and a warning is
        // logged with demand "administrator".
        var isAdmin = ApplyDecision(entry?.IsAdministrator == true, userName, "administrator");
        var roles = _mode == RuntimeSecurityMode.Off
            ? (IReadOnlyList<string>)Array.Empty<string>()
            : entry?.RoleNames ?? Array.Empty<string>();
        return new ContentSubject(userName, isAdmin, roles,
            string.IsNullOrWhiteSpace(entry?.DisplayName) ? null : entry!.DisplayName,
            string.IsNullOrWhiteSpace(entry?.Email) ? null : entry!.Email, true, entry?.SubjectId);
    }

    private bool ApplyDecision(bool realDecision, string userName, string demand)
    {
        // A granted decision is never logged, and in Enforce mode a denial stands.
        if (realDecision || _mode == RuntimeSecurityMode.Enforce)
            return realDecision;
        if (_mode == RuntimeSecurityMode.Warn)
            _logger.LogWarning("[RuntimeSecurity] Would deny {Demand} for {UserName}; EnforceRealIdentity is Warn.", demand, userName);
        return true;
    }
}
