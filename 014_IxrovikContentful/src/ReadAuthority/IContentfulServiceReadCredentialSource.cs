namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>Supplies the non-personal runtime-owned service credential for a mount.</summary>
public interface IContentfulServiceReadCredentialSource
{
    /// <summary>
    /// Takes no subject, because the credential is not tied to any one person.
    /// </summary>
    ContentfulReadCredentialResolution Resolve(
        ContentfulMountIdentity mount
    );
}
