using Ixrovik.Content;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The check that a call which may only use the acting person's own access is sent with the
/// person's linked credential.
/// </summary>
internal static class CmaPersonCredential
{
    /// <summary>
    /// Refuses the call unless the credential is a stored link belonging to the subject.
    /// </summary>
    public static void Require(ActingSubject subject, CmaCredential credential)
    {
        var reference = credential.Reference;
        if (credential.ReviewGuest is null
            && reference.CredentialId is not null
            && !string.IsNullOrEmpty(subject.SubjectId)
            && string.Equals(reference.SubjectId, subject.SubjectId, StringComparison.Ordinal))
        {
            return;
        }
        throw new ContentOperationRefusedException(
            ContentOperationRefusalReason.IdentityNotLinked,
            "This Contentful call is made only with the person's own linked Contentful account.");
    }
}
