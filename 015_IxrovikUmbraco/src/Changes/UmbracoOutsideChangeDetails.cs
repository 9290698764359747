using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Protocol;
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

    /// <summary>
    /// A document's current revision and values, read through the package as the reader a
    /// screen for this person shows with. Nothing is answered for media, for a person with no
    /// reader here, or for a document the reader cannot read.
    /// </summary>
    public async Task<OutsideChangeDetails?> ReadAsync(
        string resourceKind,
        string nativeId,
        ActingSubject credentialActor,
        CancellationToken cancellationToken = default)
    {
        if (resourceKind != UmbracoChangeJournal.DocumentKind
            || !Guid.TryParse(nativeId, out Guid id) || id == Guid.Empty
            || UmbracoChangeReaders.ForScreen(_mount, credentialActor) is not { } reader)
        {
            return null;
        }

        IxrovikDocument? document;
        try
        {
            var answer = await reader.Gateways.Package.GetDocumentsAsync([id], cancellationToken).ConfigureAwait(false);
            document = answer.Items.FirstOrDefault(candidate => candidate.Id == id);
        }
        catch (UmbracoRefusedException)
        {
            // A read refused is no answer, never an empty one.
            return null;
        }

        if (document is null || UmbracoRevisions.OfStated(document.Revision, document.ContentHash) is not { } observed)
        {
            return null;
        }

        // The fields are the document type's properties, listed even when no value is stored.
        await _mount.Types.EnsureAsync([document.DocumentType.Id], [], cancellationToken: cancellationToken).ConfigureAwait(false);
        var type = _mount.Types.Find(document.DocumentType.Id);
        var fields = type is null
            ? Array.Empty<OutsideFieldFacts>()
            : type.Properties
                .Select(property => new OutsideFieldFacts(
                    property.Alias,
                    property.Id,
                    string.IsNullOrWhiteSpace(property.Name) ? property.Alias : property.Name,
                    type.Key))
                .ToArray();
        var defaultLocale = _mount.Reads.DefaultLocale;
        var name = document.Variants.FirstOrDefault(v => v.Segment is null && string.Equals(v.Culture, defaultLocale, StringComparison.OrdinalIgnoreCase))?.Name
            ?? document.Variants.FirstOrDefault(v => v.Segment is null && !string.IsNullOrWhiteSpace(v.Name))?.Name;
        return new OutsideChangeDetails(observed, null, UmbracoObservedValues.Of(document), fields, name);
    }

    /// <summary>
    /// The package journal's revisions of a document after one revision, up to and including
    /// another: one step a row, a row that kept the content hash of the one before it stated as
    /// unchanged. Nothing is answered when the journal does not reach the later revision within
    /// <see cref="MaxChainRows"/> rows.
    /// </summary>
    public async Task<IReadOnlyList<RevisionStep>?> ChainAsync(
        string resourceKind,
        string nativeId,
        RevisionIdentity after,
        RevisionIdentity upTo,
        ActingSubject credentialActor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(upTo);
        if (resourceKind != UmbracoChangeJournal.DocumentKind
            || !Guid.TryParse(nativeId, out Guid id) || id == Guid.Empty
            || upTo.Ordinal <= after.Ordinal
            || UmbracoChangeReaders.ForScreen(_mount, credentialActor) is not { } reader)
        {
            return null;
        }

        var rows = new List<IxrovikRevisionRow>();
        long cursor = after.Ordinal;
        try
        {
            while (rows.Count < MaxChainRows)
            {
                var page = await reader.Gateways.Package.GetRevisionChainAsync(id, cursor, MaxChainRows - rows.Count, cancellationToken).ConfigureAwait(false);
                rows.AddRange(page.Items.Where(row => row.Revision > cursor && row.Revision <= upTo.Ordinal));
                if (page.Items.Count == 0 || rows.Count > 0 && rows[^1].Revision >= upTo.Ordinal || !page.HasMore)
                {
                    break;
                }

                cursor = page.Items[^1].Revision;
            }
        }
        catch (UmbracoRefusedException)
        {
            return null;
        }

        // The chain must end exactly at the later revision it was asked for.
        if (rows.Count == 0 || rows[^1].Revision != upTo.Ordinal)
        {
            return null;
        }

        IxrovikRevisionIds.TryRead(after.Id, out long afterRevision, out string afterHash);
        var steps = new List<RevisionStep>(rows.Count);
        string? previousHash = afterRevision == after.Ordinal ? afterHash : null;
        IxrovikRevisionRow? previous = null;
        foreach (var row in rows)
        {
            var identity = previous is null
                ? UmbracoRevisions.Of(row.Revision, row.ContentHash, row.Revision == after.Ordinal + 1 ? previousHash : null, string.Equals(row.Source, "reconciled", StringComparison.Ordinal))
                : UmbracoRevisions.Of(row, previous);
            steps.Add(new RevisionStep(identity, string.Equals(row.ContentHash, previousHash, StringComparison.Ordinal) ? RevisionStepKind.Unchanged : RevisionStepKind.Unstated));
            previousHash = row.ContentHash;
            previous = row;
        }

        return steps.Last().Revision.Id == upTo.Id ? steps : null;
    }
}
