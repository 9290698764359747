using System.Security.Claims;
using Ixrovik.CaptureSidecar;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.Capture;

/// <summary>
/// Tra tài khoản cho job capture trên kho người dùng thời gian chạy: tìm theo tên,
/// kiểm stamp còn hiệu lực, và dựng principal cho cookie capture.
/// </summary>
internal sealed class RuntimeCaptureSubjects : ICaptureSubjects, ICapturePrincipals
{
    /// <summary>
    /// Capture identities are resolved against the runtime user store, not against whoever is
    /// signed in when a request arrives.
    /// </summary>
    private readonly RuntimeUserStore users;

    public RuntimeCaptureSubjects(RuntimeUserStore users)
    {
        this.users = users;
    }

    public async Task<CaptureSubject> FindAsync(string accountName, CancellationToken cancellationToken)
    {
        // Disabled accounts yield null, so a capture job cannot start under them.
        var user = await users.FindByUserNameAsync(accountName, cancellationToken, true).ConfigureAwait(false);
        return user is null || user.IsDisabled
            ? null
            : new CaptureSubject(user.SubjectId, user.SecurityStamp, user.UserName);
    }

    /// <summary>
    /// The subject and stamp come from the job's cookie; a changed stamp makes the ticket stale.
    /// </summary>
    public Task<bool> IsCurrentAsync(Guid subjectId, Guid securityStamp, CancellationToken cancellationToken)
        => users.ValidateTicketAsync(subjectId, securityStamp, cancellationToken);

    public async Task<ClaimsPrincipal> PrincipalOfAsync(Guid subjectId, Guid securityStamp, CancellationToken cancellationToken)
    {
        var user = await users.FindBySubjectIdAsync(subjectId, cancellationToken, true).ConfigureAwait(false);
        // A stamp mismatch means the account's credentials changed after the job froze it, so the
        // old cookie must not keep working.
        if (user is null || user.IsDisabled || user.SecurityStamp != securityStamp)
        {
            return null;
        }
        return RuntimePrincipalFactory.Create(user, "Ixrovik.Capture");
    }
}
