using Ixrovik.Content;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>Resolves the runtime-owned credential that may serve one principal.</summary>
public interface IContentfulLinkedReadCredentialSource
{
    /// <summary>
    /// Resolves per subject, unlike the service source, which takes only the mount.
    /// </summary>
    ContentfulReadCredentialResolution Resolve(
        ContentfulMountIdentity mount,
        ActingSubject subject
    );
}
