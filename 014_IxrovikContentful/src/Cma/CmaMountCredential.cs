using Ixrovik.Content;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The check that a call which may only use the mount's own access is sent with the mount's
/// management token, never a person's or a review guest's.
/// </summary>
internal static class CmaMountCredential
{
    public static void Require(CmaOperation operation, CmaCredential credential)
    {
        var reference = credential.Reference;
        if (credential.ReviewGuest is null && reference.CredentialId is null && reference.SubjectId is null)
        {
            return;
        }
        throw new ContentOperationRefusedException(
            ContentOperationRefusalReason.NotPermitted,
            $"This Contentful call ({operation}) is made only with the mount's own management token.");
    }
}
