using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.CaptureSidecar;

/// <summary>
/// Looks up capture subjects and checks their authentication is still current.
/// </summary>
public interface ICaptureSubjects
{
    /// <summary>
    /// Finds a subject by account name.
    /// </summary>
    Task<CaptureSubject> FindAsync(string accountName, CancellationToken cancellationToken);

    /// <summary>True while the subject still exists and its security stamp has not
    /// changed since authentication; false revokes every token the subject issued.</summary>
    Task<bool> IsCurrentAsync(Guid subjectId, Guid securityStamp, CancellationToken cancellationToken);
}
