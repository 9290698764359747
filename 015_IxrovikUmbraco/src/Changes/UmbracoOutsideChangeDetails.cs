using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Users;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// What Umbraco alone can offer about an item's changes: the facts of a document or media
/// item in the mounted language, and who is linked to the acting Umbraco user. All of it is
/// one mounted site's.
/// </summary>
internal sealed class UmbracoOutsideChangeDetails : IOutsideChangeDetailsExtension, IContentExtension
{
    /// <summary>Most journal rows one chain reads.</summary>
    public const int MaxChainRows = 1000;

    private readonly UmbracoMount _mount;

    /// <summary>Making one asks of nothing; each call asks of the content it is about.</summary>
    public UmbracoOutsideChangeDetails(UmbracoMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    /// <inheritdoc />
    public string SourceName => "Umbraco";

    /// <inheritdoc />
    public OutsideItemFacts? Describe(string resourceKind, string nativeId)
    {
        // "document" and "media" are the two resource kinds the mount publishes; a sibling
        // mount owns its own kinds, so one outside them is not mine to describe.
        if (resourceKind != "document" && resourceKind != "media")
        {
            return null;
        }

        // A native id that is not a GUID, or is the empty GUID, names no item here, so it is not
        // described rather than described as nothing.
        return Guid.TryParse(nativeId, out Guid id) && id != Guid.Empty
            ? new OutsideItemFacts(id, _mount.Reads.DefaultLocale)
            : null;
    }

    /// <inheritdoc />
    public async Task<LinkedPeopleLookup> PeopleLinkedToAsync(
        string nativeActor,
        CancellationToken cancellationToken = default)
    {
        // A blank actor, or a mount with no linked accounts or no link scope, has nobody to look
        // up; None says there is no link, not that the lookup failed.
        if (string.IsNullOrWhiteSpace(nativeActor)
            || _mount.LinkedAccounts is not { } linked
            || _mount.LinkScope is not { } scope)
        {
            return LinkedPeopleLookup.None;
        }

        try
        {
            // The scope is passed as given, so people are only found within this mount's own link
            // scope.
            return await linked.PeopleLinkedToAsync("umbraco", scope, nativeActor, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is not OperationCanceledException)
        {
            // Any failure but cancellation reads as Unavailable, so a lookup error never passes
            // for "nobody linked"; cancellation still propagates to the caller.
            return LinkedPeopleLookup.Unavailable;
        }
    }
}
