using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>Verifies that a read credential may serve a subject on a mount.</summary>
public interface IContentfulReadAuthorityProbe
{
    /// <summary>
    /// Any answer other than Verified means the credential may not serve this subject on this
    /// mount.
    /// </summary>
    ValueTask<ContentfulReadVerification> VerifyAsync(
        ContentfulMountIdentity mount,
        ContentfulReadCredential credential,
        ActingSubject subject,
        CancellationToken cancellationToken = default
    );
}
