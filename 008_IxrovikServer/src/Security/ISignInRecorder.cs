/*
 * Records a sign-in for a subject id; the token is optional.
 */
namespace Ixrovik.Server.Security;

internal interface ISignInRecorder
{
    Task RecordSignInAsync(Guid subjectId, CancellationToken cancellationToken = default);
}
