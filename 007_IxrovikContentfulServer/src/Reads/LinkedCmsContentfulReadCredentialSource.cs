using System.Globalization;
using Ixrovik.Content;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Ixrovik.Users;

namespace Ixrovik.Contentful.Server.Reads;

/// <summary>
/// The person's own Contentful account as their read credential: the account they linked for the
/// mount's space environment, read from the linked-account vault.
/// </summary>
internal sealed class LinkedCmsContentfulReadCredentialSource : IContentfulLinkedReadCredentialSource
{
    private const string Provider = "contentful";

    private readonly ILinkedCmsTokenSource _tokens;

    public LinkedCmsContentfulReadCredentialSource(ILinkedCmsTokenSource tokens)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    }

    /// <summary>
    /// A linked account with a token is the active credential, kept in caches under its credential
    /// id; anything else (no link, a blank token, a vault that cannot be read) gives no credential.
    /// </summary>
    public ContentfulReadCredentialResolution Resolve(ContentfulMountIdentity mount, ActingSubject subject)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(subject);
        var scope = ContentfulLinkScope.Of(mount.SpaceId, mount.EnvironmentId);
        LinkedTokenLookup lookup;
        try
        {
            lookup = _tokens.TryGetToken(Provider, scope, scope, subject);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return ContentfulReadCredentialResolution.Unavailable;
        }

        if (lookup.Status == LinkedTokenStatus.NotLinked)
        {
            return ContentfulReadCredentialResolution.NotLinked;
        }

        if (lookup.Status != LinkedTokenStatus.Linked || string.IsNullOrWhiteSpace(lookup.Token))
        {
            return ContentfulReadCredentialResolution.Unavailable;
        }

        // The same cache identity the person reads use: the credential id, or a fingerprint of the
        // token when the vault gave no id, so the token itself is never a key.
        var identity = lookup.CredentialId is { } id
            ? "linked:" + id.ToString(CultureInfo.InvariantCulture)
            : "token:" + ContentfulPersonItems.Fingerprint(lookup.Token);
        return ContentfulReadCredentialResolution.Active(
            new ContentfulReadCredential(lookup.Token, identity, lookup.CredentialId));
    }
}
