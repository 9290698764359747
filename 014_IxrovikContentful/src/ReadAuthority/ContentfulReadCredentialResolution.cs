namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// What a credential source answered for one read: the credential when one is active, or why
/// there is none.
/// </summary>
public sealed class ContentfulReadCredentialResolution
{
    private ContentfulReadCredentialResolution(ContentfulReadCredentialStatus status, ContentfulReadCredential? credential)
    {
        Status = status;
        Credential = credential;
    }

    /// <summary>A credential exists but cannot be used now.</summary>
    public static ContentfulReadCredentialResolution Unavailable { get; } = new(ContentfulReadCredentialStatus.Unavailable, null);

    /// <summary>The person has no Contentful account linked for the mount's space.</summary>
    public static ContentfulReadCredentialResolution NotLinked { get; } = new(ContentfulReadCredentialStatus.NotLinked, null);

    public ContentfulReadCredentialStatus Status { get; }

    /// <summary>The active credential; null unless <see cref="Status"/> is Active.</summary>
    public ContentfulReadCredential? Credential { get; }

    public static ContentfulReadCredentialResolution Active(ContentfulReadCredential credential) =>
        new(ContentfulReadCredentialStatus.Active, credential ?? throw new ArgumentNullException(nameof(credential)));
}
