/*
 * Carries out structural writes against an Umbraco site through its management API: creating,
 * copying, moving, placing among siblings, renaming, trashing or deleting and restoring pages,
 * plus setting block-type thumbnails held in data types. Each public entry first checks the
 * reference against this mount (Foreign, NotAPage, Destination, Fence), then checks the account's
 * rights and reads fresh documents and types, then sends one write or a short sequence of writes.
 * Trash, restore, move, place and rename run inside a per-page write lane and go through the store
 * journal with the caller's revision as the fence. Afterwards cached placement is forgotten, a
 * local change notice is reported, and a receipt is returned whose replay payload lets ReplayAsync
 * run the inverse step later. Refusals raised before anything is sent go through BeforeSend; those
 * raised by the write itself go through Refused or UmbracoWriteAnswers.AfterSend.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Naming;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.Protocol;
using RejectionKind = Ixrovik.Content.Contracts.MutationOutcome.RejectionKind;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The pages of an Umbraco site, written one page at a time: creating and copying pages, moving
/// them, placing them among their siblings, renaming, deleting and restoring them, and the
/// thumbnails of block types. The structure goes through Umbraco's management API, so Umbraco's
/// rights on the operator's account govern what a write does. Content values are not written here.
///
/// Every operation states exactly what it changed; each takes its own fence token and is
/// refused outright rather than merged on divergence. An undo is offered only where the
/// inverse is declared whole: undoing a move moves the page back under its former parent
/// (the position among its siblings is not recorded and not put back), undoing a placement
/// puts the former siblings' order back, undoing a rename renames it back, undoing a creation
/// sends the page to the recycle bin, and undoing a move to the recycle bin restores the page —
/// last among its siblings and unpublished (Umbraco's recycle bin does not keep a page published).
/// A permanent delete offers no undo at all.
/// </summary>
internal sealed class UmbracoMutations : IContentMutations
{
    /// <summary>A page holds at most this many characters in its name.</summary>
    public const int MaxNameLength = 255;

    /// <summary>One level of children never offered more than this many pages: a longer list is refused, not half-placed.</summary>
    public const int MaxChildren = 1000;

    /// <summary>
    /// Page size for the child listings in ChildrenAsync. With MaxChildren at 1000, the tenth
    /// request brings the count to 1000; a parent whose total is above that is refused, while one
    /// holding exactly 1000 stops on the total first and is accepted.
    /// </summary>
    private const int ChildPage = 100;
    /// <summary>
    /// Returned by CreateAsync when the creation carries a patch that touches any field, before any
    /// type lookup or write.
    /// </summary>
    internal const string InitialContentUnsupportedReason = "An Umbraco page is created empty here: give it its values with a save after the create. Nothing was created.";

    /// <summary>
    /// Returned wherever a target or parent resolves to a block through _reads.Blocks.DocumentOf,
    /// that is, an item that lives inside a page rather than being one.
    /// </summary>
    internal const string BlockReason = "A block lives inside its page: it is added, moved, copied and removed through the page's composition, not as a page. Nothing was changed.";
    /// <summary>
    /// Store-level reads: locales, package presence, types, blocks, fresh document reads, the write
    /// journal and the placement cache that ForgetPlace clears after each write.
    /// </summary>
    private readonly UmbracoStoreReads _reads;
    /// <summary>
    /// Source of the management gateway every write is sent through; also passed to the rights and
    /// read helpers.
    /// </summary>
    private readonly UmbracoReader _reader;
    /// <summary>
    /// Resolves the operator's Umbraco user for RightsAsync and for the thumbnail permission check.
    /// </summary>
    private readonly UmbracoWriterRights _writers;
    /// <summary>
    /// Per-page lanes keyed by document key; a lane that has been barred after an unconfirmed write
    /// makes every later write to that page refuse with UnconfirmedWriteReason.
    /// </summary>
    private readonly ItemWriteLanes<Guid> _lanes;
    /// <summary>
    /// May be null; Report hands it to ContentChangeFeed.Report as it stands, together with the
    /// notice.
    /// </summary>
    private readonly ContentChangeFeed? _changes;
    /// <summary>
    /// Derived once from the store id and stamped on every change notice this class reports.
    /// </summary>
    private readonly string _backendId;
    /// <summary>
    /// Optional media side; when null, every creation is handled as a page creation, including the
    /// refusal for the media root.
    /// </summary>
    private readonly UmbracoContentMedia? _media;
    /// <summary>
    /// Trailing text passed to the shared answer helpers so that their refusals state that no
    /// change was made.
    /// </summary>
    private const string NothingChanged = "Nothing was changed.";
    /// <summary>
    /// Attached to the trash receipt when the page had a published variant at the moment it was
    /// read before trashing.
    /// </summary>
    internal const string RestoresUnpublishedNotice = "Undo brings this page back unpublished: Umbraco's recycle bin does not keep a page published. Publish it again after the undo.";
    /// <summary>
    /// Returned whenever a page's write lane is barred, before any write is sent.
    /// </summary>
    private const string UnconfirmedWriteReason = "An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.";

    /// <summary>
    /// Checks run cheapest first: mount and locale, the media route, media root, initial content,
    /// type key, name, block parent; only then come the type lookup, rights, one fresh read and the
    /// allowed-child check, before a single create call sent with a key chosen here.
    /// </summary>
    public async Task<MutationOutcome> CreateAsync(ContentCreation request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Runs before the media route, so a parent from another mount or without a site language
        // never reaches the media side.
        if (Foreign(request.Parent, "parent") is { } parentRejected)
            return parentRejected;

        // A creation in the media tree, or of a media type, is made by the media side.
        if (_media is not null
            && await MediaCreateAsync(request, cancellationToken).ConfigureAwait(false) is { } mediaOutcome)
            return mediaOutcome;

        // Reached for the media root only when no media side is attached, since MediaCreateAsync
        // sends every media-root creation to the media side.
        if (request.Parent.ItemId == UmbracoStoreIds.MediaRoot)
            return Refuse(RejectionKind.Structural, "Pages are created in the content tree; the media tree holds media. Nothing was created.");
        // An Umbraco page is created empty: a page's own values are one save after the create.
        // A non-empty creation patch is therefore rejected before anything is sent.
        if (request.InitialContent?.TouchedFields is { Count: > 0 })
            return Refuse(RejectionKind.Structural, InitialContentUnsupportedReason);
        // The type key must parse as a Guid; anything else is refused as a validation error before
        // any request is made.
        if (!Guid.TryParse(request.TypeKey, out var typeKeyGuid))
            return Refuse(RejectionKind.Validation, $"'{request.TypeKey}' is not a document type of this Umbraco site. Nothing was created.");

        // The name is trimmed before the length check: "   " becomes empty and is refused, and a
        // name of 256 characters after trimming is refused too.
        var name = request.Name.Trim();
        if (name.Length is 0 or > MaxNameLength)
            return Refuse(RejectionKind.Validation, $"An Umbraco page name has 1 to {MaxNameLength} characters. Nothing was created.");

        // The content root stands for the top of the tree, which the management API takes as a
        // null parent key.
        var parentKey = request.Parent.ItemId == UmbracoStoreIds.ContentRoot ? (Guid?)null : request.Parent.ItemId;
        // Checked against the cached block map, with no request, so a block as parent is refused
        // before any read.
        if (parentKey is { } parentId && _reads.Blocks.DocumentOf(parentId) is not null)
            return Refuse(RejectionKind.Structural, BlockReason);
        // Foreign has already required the parent to name one of the site's locales, so the locale
        // is present here.
        var locale = request.Parent.Locale!;

        UmbracoTypeInfo type;
        try
        {
            // PageTypeAsync yields null for element and media types as well as unknown ones, so
            // those are all refused as not page types.
            if (await PageTypeAsync(typeKeyGuid, cancellationToken).ConfigureAwait(false) is not { } found)
                return Refuse(RejectionKind.Validation, $"'{request.TypeKey}' is not a page type of this Umbraco site. Nothing was created.");
            type = found;
            // Creating a page needs Umbraco's create permission, in the name's language where the type varies by culture.
            if (await RightsAsync("create pages", NameCulture(type, locale), cancellationToken, "Umb.Document.Create").ConfigureAwait(false) is { } badRights)
                return badRights;

            // One answer reports the parent and whether the requested key is already held.
            var keys = new List<Guid>();
            // Parent and requested key go into one list so that a single fresh read answers both;
            // ReadAsync removes a duplicate if both are the same key.
            if (parentKey is { } p) keys.Add(p);
            if (request.RequestedItemId is { } req) keys.Add(req);
            // The answer stays null only when the list is empty, which means there is no parent
            // key and no requested key, so the later dereferences are reached only with an answer.
            var answer = keys.Count > 0 ? await ReadAsync(keys, cancellationToken).ConfigureAwait(false) : null;

            UmbracoTypeInfo? parentType = null;
            if (parentKey is { } parentkey)
            {
                // Pick refuses a parent the account may not read, one that does not exist, and one
                // that sits in the recycle bin.
                var (parent, refused) = Pick(answer!, parentkey, "parent");
                if (refused is not null)
                    return refused;
                // The parent's type may come back null (element, media or unknown), and then
                // Allows refuses any child under it.
                parentType = await PageTypeAsync(parent!.DocumentType.Id, cancellationToken).ConfigureAwait(false);
            }

            // At the root only the type's AllowedAsRoot counts; under a parent the parent type
            // must list this type's id among its allowed children.
            if (!Allows(parentType, type, atRoot: parentKey is null))
                return Refuse(RejectionKind.Structural, $"Umbraco does not allow a '{type.Name}' page {(parentKey is null ? "at the top of the content tree" : "under this parent")}. Nothing was created.");
            // A requested key already held by a page, a refused page or a medium is refused before
            // the create is sent.
            if (request.RequestedItemId is { } requested
                && await HeldAsync(answer!, requested, cancellationToken).ConfigureAwait(false))
                return Refuse(RejectionKind.Structural, "This Umbraco site already holds an item with the requested identity. Nothing was created.");
        }
        catch (UmbracoRefusedException refused)
        {
            // Any Umbraco refusal during these reads and checks happens before the write, so it is
            // reported as nothing changed.
            return BeforeSend(refused);
        }

        // The key is fixed here, a fresh one when none is requested, so that the acknowledgement
        // can be compared with it and a probe can name it.
        var id = request.RequestedItemId ?? Guid.NewGuid();
        var exact = Exact(id, locale);
        UmbracoWriteAck acknowledged;
        try
        {
            acknowledged = await _reader.Gateways.Management.CreateDocumentAsync(
                new UmbracoDocumentCreate(
                    id,
                    parentKey,
                    type.Id,
                    type.DefaultTemplate,
                    [new UmbracoVariantName(NameCulture(type, locale), null, name)]),
                cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // No lane is passed because the page does not exist yet; the probe names the key that
            // was sent, with no revision.
            return Refused(refused, "create the page", ContentOperation.Create, exact, lane: null, Probe("create", id, null));
        }

        // If Umbraco answers with a different key, the outcome is uncertain rather than failed or
        // succeeded, and the receipt is unconfirmed with no undo.
        if (acknowledged.CreatedId is { } answered && answered != id)
            return new MutationOutcome.Uncertain(new MutationReceipt(ContentOperation.Create, exact, new UndoAvailability.Unavailable("Umbraco answered another key than the one the create sent."), isConfirmed: false), MutationProbeHandle.From(Probe("create", id, null)));

        // Only the parent's placement is forgotten; a creation at the root passes an empty list.
        _reads.ForgetPlace(parentKey is { } placed ? [placed] : Array.Empty<Guid>());
        // The notice has no before image, marking the page as new, and its after image holds the
        // trimmed name, parent and type.
        Report(id, locale, ContentChangeKind.Structure,
            new ChangeObservation(ChangeOrigin.Local, before: null, Image(name, parentKey, type.Id)));
        // A creation makes no pages below the new one, so the list of made pages is empty.
        return new MutationOutcome.Succeeded(Made(ContentOperation.Create, exact, acknowledged.RevisionOf(id), []));
    }

    /// <summary>
    /// Routes a creation at the media tree, or of a media type of this site, to the media side.
    /// </summary>
    /// <remarks>Null when the request names neither a media tree nor a media type, so the content side reports its own refusal.</remarks>
    private async Task<MutationOutcome?> MediaCreateAsync(ContentCreation request, CancellationToken cancellationToken)
    {
        // The media root always goes to the media side; any other parent goes there only if the
        // type key names a media type.
        if (request.Parent.ItemId != UmbracoStoreIds.MediaRoot)
        {
            if (!Guid.TryParse(request.TypeKey, out var typeKeyGuid))
                return null; // the content side rejects the type key
            try
            {
                // An unknown type is asked for first through EnsureAsync's first list and, if
                // still unknown, through its second list; a type already cached is not requested
                // again.
                if (_reads.Types.Find(typeKeyGuid) is null)
                {
                    await _reads.Types.EnsureAsync([typeKeyGuid], [], false, cancellationToken).ConfigureAwait(false);
                    if (_reads.Types.Find(typeKeyGuid) is null)
                        await _reads.Types.EnsureAsync([], [typeKeyGuid], false, cancellationToken).ConfigureAwait(false);
                }
                // A type that is still unknown, or known but not a media type, leaves the request
                // to the content side.
                if (_reads.Types.Find(typeKeyGuid) is not { IsMedia: true })
                    return null; // not a media type: the content side answers
            }
            catch (UmbracoRefusedException refused)
            {
                // A refusal while resolving the type happens before any write, so it is reported
                // as nothing changed.
                return BeforeSend(refused);
            }
        }
        // The caller enters here only when _media is set; the media side produces the whole
        // outcome.
        return await _media!.CreateFolderAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies are sent as one Umbraco copy, then renamed by a second fenced patch when the
    /// requested name differs from the source's name in the copy's culture; a failed rename leaves
    /// a partial outcome holding the copy's receipt.
    /// </summary>
    public async Task<MutationOutcome> CopyAsync(ContentCopy request, CancellationToken cancellationToken = default)
    {
        // No copy-into-and-after overload exists at the far end, so a positioned copy is rejected
        // before anything is sent rather than copied to the parent and moved afterwards.

        ArgumentNullException.ThrowIfNull(request);
        // Both source and parent must belong to this mount and name a site language before any
        // further check.
        if (Foreign(request.Source, "source") is { } sourceRejected)
            return sourceRejected;
        if (Foreign(request.Parent, "parent") is { } parentRejected)
            return parentRejected;
        // Positioned copies, requested identities and exclusions are each refused with an
        // applicability rejection before any request is made.
        if (request.Position is not null)
            return Refuse(RejectionKind.Applicability, "This Umbraco store places no copy among its new siblings in the same operation (a positioned copy is not declared). Nothing was copied.");
        // Umbraco assigns fresh keys to every copy; there is no requested-identity overload.
        if (request.RequestedIdentities.Count > 0)
            return Refuse(RejectionKind.Applicability, "Umbraco chooses the keys of a copy itself; a copy under requested identities is not declared. Nothing was copied.");
        // Umbraco copies a subtree whole: no single excluded item.
        if (request.ExcludedItemIds.Count > 0)
            return Refuse(RejectionKind.Applicability, "Umbraco copies a subtree whole; a copy that leaves items out is not declared. Nothing was copied.");
        // Root containers and blocks cannot be copied as pages.
        if (NotAPage(request.Source) is { } sourceNotAPage)
            return sourceNotAPage;
        // The destination may be the content root or a page; the media root and blocks are refused
        // without a request.
        if (request.Parent.ItemId == UmbracoStoreIds.MediaRoot || _reads.Blocks.DocumentOf(request.Parent.ItemId) is not null)
            return Refuse(RejectionKind.Structural, "A page is copied under a page or to the top of the content tree. Nothing was copied.");
        var name = request.Name.Trim();
        if (name.Length is 0 or > MaxNameLength)
            return Refuse(RejectionKind.Validation, $"An Umbraco page name has 1 to {MaxNameLength} characters. Nothing was copied.");
        // As in CreateAsync, the content root becomes a null parent key for the API.
        var parentKey = request.Parent.ItemId == UmbracoStoreIds.ContentRoot ? (Guid?)null : request.Parent.ItemId;
        var locale = request.Parent.Locale!;

        IxrovikDocument source;
        UmbracoTypeInfo type;
        try
        {
            // Copying needs Umbraco's duplicate permission, and its create permission for the page the copy places.
            if (await RightsAsync("copy pages", null, cancellationToken, "Umb.Document.Duplicate", "Umb.Document.Create").ConfigureAwait(false) is { } badRights)
                return badRights;

            // One answer reports the source and the parent.
            var keys = parentKey is { } p ? new[] { request.Source.ItemId, p } : new[] { request.Source.ItemId };
            var answer = await ReadAsync(keys, cancellationToken).ConfigureAwait(false);
            // The source must be readable, exist and not be in the recycle bin.
            var (src, refused) = Pick(answer, request.Source.ItemId, "source");
            if (refused is not null)
                return refused;
            source = src!;
            // A source whose type resolves as an element or media type is refused as not a page.
            if (await PageTypeAsync(source.DocumentType.Id, cancellationToken).ConfigureAwait(false) is not { } st)
                return Refuse(RejectionKind.Structural, "The source is not a page. Nothing was copied.");
            type = st;
            UmbracoTypeInfo? parentType = null;
            if (parentKey is { } parentId)
            {
                // The parent comes from the same answer as the source, with no second read.
                var (parent, parentRefused) = Pick(answer, parentId, "parent");
                if (parentRefused is not null)
                    return parentRefused;
                parentType = await PageTypeAsync(parent!.DocumentType.Id, cancellationToken).ConfigureAwait(false);
            }
            // The copy keeps the source's type, so the source type must be allowed at the
            // destination.
            if (!Allows(parentType, type, atRoot: parentKey is null))
                return Refuse(RejectionKind.Structural, $"Umbraco does not allow a '{type.Name}' page {(parentKey is null ? "at the top of the content tree" : "under this parent")}. Nothing was copied.");
        }
        catch (UmbracoRefusedException refused)
        {
            return BeforeSend(refused);
        }

        UmbracoWriteAck acknowledged;
        try
        {
            // IncludeDescendants decides whether the subtree is copied; Umbraco picks the new
            // keys.
            acknowledged = await _reader.Gateways.Management.CopyDocumentAsync(source.Id, parentKey, request.IncludeDescendants, cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // The refusal is tied to the source, since no copy key is known yet, with no lane.
            return Refused(refused, "copy the page", ContentOperation.Copy, Exact(source.Id, locale), lane: null, Probe("copy", source.Id, null));
        }
        // Without a key for the copy there is nothing to rename, report or undo, so the outcome is
        // uncertain and carries a probe on the source.
        if (acknowledged.CreatedId is not { } copyId)
            return new MutationOutcome.Uncertain(new MutationReceipt(ContentOperation.Copy, Exact(source.Id, locale), new UndoAvailability.Unavailable("Umbraco confirmed the copy without naming it."), isConfirmed: false), MutationProbeHandle.From(Probe("copy", source.Id, null)));

        _reads.ForgetPlace(parentKey is { } placed ? [placed] : Array.Empty<Guid>());
        // Every key the acknowledgement names other than the copy itself is taken as a page made
        // below it; copying a page with two children includes descendants yields three revisions,
        // and two go here.
        var madeBelow = acknowledged.Revisions
            .Where(r => r.Key != copyId)
            .Select(r => (r.Key, r.Value))
            .ToArray();
        // The rename targets the same culture the request locale selects, or the invariant name
        // for a type that does not vary.
        var culture = NameCulture(type, locale);
        // Null when the source has no variant in that culture or only one in the NotCreated state;
        // that decides whether a rename is attempted.
        var sourceName = NameIn(source, culture);
        long? copyRevision = acknowledged.RevisionOf(copyId);

        // Every page copied below the copy is reported as new.
        foreach (var (made, _) in madeBelow)
            Report(made, locale, ContentChangeKind.Structure,
                new ChangeObservation(ChangeOrigin.Local, before: null, new ChangeImage(null, null, Guid.Empty, null, true)));

        var warnings = new List<string>();
        // A source without a version in the locale cannot be renamed there, so the copy keeps the
        // source's names and the outcome stays a success with a warning.
        if (sourceName is null)
        {
            // The source has no version in the named language: Umbraco refuses to rename a
            // document there (its node in that language does not exist).
            warnings.Add($"The source has no {locale} version, so the copy keeps the source's names; it was not renamed.");
        }
        else if (!string.Equals(sourceName, name, StringComparison.Ordinal))
        {
            // Umbraco names a copy as its source; the requested name is placed over it in the same
            // culture, fenced by the copy's own revision. The copy's receipt stands in a partial
            // outcome when the rename does not land.
            var copied = Made(ContentOperation.Copy, Exact(copyId, locale), copyRevision, madeBelow);
            // A rename without a revision to fence against is not sent; the copy stands and the
            // naming step is reported as not done.
            if (copyRevision is not { } fence)
                return new MutationOutcome.Partial(
                    [new("The page was copied.", copied)],
                    [new("Naming the copy '" + name + "': Umbraco named no revision for the copy, so the rename could not be fenced.", null)]);
            string? renameContent;
            try
            {
                // The third value read from the copy's revision id is passed to the journal as the
                // content hash for the fenced rename; if the read fails it stays unset and is
                // passed as it stands.
                IxrovikRevisionIds.TryRead(acknowledged.RevisionIdOf(copyId), out _, out renameContent);
                // The rename goes through the journal with the copy's own revision as fence; no
                // lane is entered for the new copy.
                var renamed = await Structural(
                    copyId, fence, renameContent,
                    () => _reader.Gateways.Management.PatchDocumentAsync(
                        copyId,
                        [UmbracoPatchOperation.Replace(UmbracoPatchPaths.VariantName(culture), JsonValue.Create(name)!)],
                        new UmbracoFence(copyId, fence),
                        cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                // The rename's revision is the one the copy's undo is fenced by.
                if (renamed.RevisionOf(copyId) is { } patched)
                    copyRevision = patched;
            }
            catch (UmbracoRefusedException refused)
            {
                // The copy is reported with the source's name because the rename did not land as
                // far as this outcome knows.
                Report(copyId, locale, ContentChangeKind.Structure,
                    new ChangeObservation(ChangeOrigin.Local, before: null, Image(sourceName, parentKey, type.Id)));
                return new MutationOutcome.Partial(
                    [new("The page was copied (named as its source).", copied)],
                    [new("Naming the copy '" + name + "': " + refused.Refusal.Reason, null)]);
            }
        }
        // The copy is reported with its (renamed) name under its parent.
        Report(copyId, locale, ContentChangeKind.Structure,
            new ChangeObservation(ChangeOrigin.Local, before: null, Image(sourceName is null ? null : name, parentKey, type.Id)));
        // Warnings about the missing locale version travel on the receipt; Made adds its own
        // notice when no revision was named.
        return new MutationOutcome.Succeeded(Made(ContentOperation.Copy, Exact(copyId, locale), copyRevision, madeBelow, warnings));
    }

    /// <summary>The receipt of a creation or a copy: the new page and the pages made below it, undone by sending the new page to the recycle bin.</summary>
    private MutationReceipt Made(ContentOperation operation, ContentRef made, long? revision,
        IReadOnlyList<(Guid Item, long Revision)> below, IReadOnlyList<string>? warnings = null)
    {
        // Each page made below is paired with its reference and a revision token, so both the
        // touched list and the made list are built from one projection.
        var pointed = below
            .Select(b => (Ref: Exact(b.Item, made.Locale), Token: Token(b.Item, b.Revision)))
            .ToArray();
        // The new page's token serves as the undo fence and as the receipt's new revision; without
        // a revision neither exists.
        RevisionToken? fence = revision is { } r ? Token(made.ItemId, r) : null;
        var notices = (warnings ?? []).ToList();
        if (fence is null)
            notices.Add("Umbraco confirmed the write without naming the new page's revision, so it cannot be undone here.");
        // The new page comes first among the touched references, which is what ReplayAsync reads
        // as the undo target.
        return new MutationReceipt(
            operation,
            [made, .. pointed.Select(b => b.Ref)],
            fence is not null
                ? new UndoAvailability.Available(fence.Value)
                : new UndoAvailability.Unavailable("Umbraco named no revision for the new page, so its undo cannot be fenced."),
            fence,
            // Undoing a creation sends the new page to the recycle bin.
            new UmbracoStructureReplay(UmbracoStructureStep.Trash, made.ItemId, made.Locale).Format(),
            isConfirmed: true,
            warnings: notices,
            made: pointed.Select(b => new MadeItemRevision(b.Ref, b.Token)).ToArray());
    }

    /// <summary>
    /// Answers whether a key already has an owner: named in the fresh answer with a value or as
    /// refused, otherwise found by a media lookup. A forbidden media read also counts as held,
    /// NotFound counts as free, and any other refusal propagates to the caller's catch as a failure
    /// before sending.
    /// </summary>
    private async Task<bool> HeldAsync(IxrovikDocumentsResponse answer, Guid key, CancellationToken cancellationToken)
    {
        // Anything the answer names — with a value or refused — already has an owner.
        if (answer.Items.Any(d => d.Id == key) || answer.Refused.Contains(key))
            return true;
        try
        {
            await _reader.Gateways.Management.GetMediaAsync(key, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (UmbracoRefusedException refused) when (refused.Kind == UmbracoRefusalKind.Forbidden)
        {
            // It exists, and this account may not read it — so it has an owner all the same.
            return true;
        }
        catch (UmbracoRefusedException refused) when (refused.Kind == UmbracoRefusalKind.NotFound)
        {
            return false;
        }
    }

    // ---- collaborators ----

    internal UmbracoMutations(UmbracoStoreReads reads, UmbracoReader reader, UmbracoWriterRights writers, ItemWriteLanes<Guid> lanes, ContentChangeFeed changes, UmbracoContentMedia? media = null)
    {
        // Every collaborator except the change feed and the media side is required; a null one
        // throws at construction.
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writers = writers ?? throw new ArgumentNullException(nameof(writers));
        _lanes = lanes ?? throw new ArgumentNullException(nameof(lanes));
        _changes = changes;
        // Computed once from the store id so that each notice carries the same backend id.
        _backendId = UmbracoStoreIds.BackendIdFor(reads.StoreId);
        _media = media;
    }

    /// <summary>
    /// Fits a requested name for a new page, with "New page" when nothing usable remains.
    /// </summary>
    public string ProposeName(string requestedName) => FitName(requestedName, "New page");

    internal static string FitName(string? requestedName, string fallback)
    {
        var name = Whitespace.Replace(requestedName ?? "", " ");
        name = Whitespace.Replace(new string(name.Where(c => !char.IsControl(c)).ToArray()), " ").Trim();
        if (name.Length == 0)
            name = fallback;
        // The cleaned or fallback name is then fitted to MaxNameLength by ContentNameLength.Fit.
        return ContentNameLength.Fit(name, MaxNameLength);
    }

    /// <summary>
    /// Each operation this store does not offer answers at once with an applicability rejection,
    /// its reason completed by NotDeclared, and nothing is requested from Umbraco.
    /// </summary>
    public Task<MutationOutcome> CreateFromBranchAsync(ContentBranchCreation request, CancellationToken cancellationToken = default)
        => NotDeclared("Umbraco has no branch prototypes (blueprints are not offered here)");

    public Task<MutationOutcome> AddVersionAsync(ContentVersionCreation request, CancellationToken cancellationToken = default)
        => NotDeclared("This Umbraco store is unversioned: a language version is created by naming the page in that language");

    public Task<MutationOutcome> RemoveVersionAsync(ContentVersionRemoval request, CancellationToken cancellationToken = default)
        => NotDeclared("This Umbraco store is unversioned");

    public Task<MutationOutcome> ChangeTypeAsync(ContentTypeChange request, CancellationToken cancellationToken = default)
        => NotDeclared("Umbraco changes a page's document type in its back office only");

    public Task<MutationOutcome> LockAsync(ContentRef version, CancellationToken cancellationToken = default)
        => NotDeclared("Umbraco has no editing locks");

    public Task<MutationOutcome> UnlockAsync(ContentRef version, CancellationToken cancellationToken = default)
        => NotDeclared("Umbraco has no editing locks");

    public Task<MutationOutcome> ImportAsync(ContentImport request, CancellationToken cancellationToken = default)
        => NotDeclared("This Umbraco store takes no export back");

    public Task<MutationOutcome> LinkTypeDefaultsAsync(ContentTypeDefaultsLink request, CancellationToken cancellationToken = default)
        => NotDeclared("Umbraco keeps no default-values item for a document type");

    /// <summary>
    /// No receipt from this store yields copy identities here; a null receipt still throws.
    /// </summary>
    public IReadOnlyList<ContentCopyIdentity> CopiesMadeBy(MutationReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return Array.Empty<ContentCopyIdentity>();
    }

    /// <summary>
    /// Appends ". Nothing was changed." to the given reason and wraps the rejection in a completed
    /// task.
    /// </summary>
    private static Task<MutationOutcome> NotDeclared(string why)
        => Task.FromResult<MutationOutcome>(Refuse(RejectionKind.Applicability, why + ". Nothing was changed."));

    /// <summary>
    /// Checks in order: same store id (ordinal), an exact rather than a moving reference, a locale
    /// that is named and is one of the site's languages (case-insensitive), and the mount's package
    /// being present; the first failure is returned, and null means the reference passed.
    /// </summary>
    private MutationOutcome.Rejected? Foreign(ContentRef reference, string role)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId))
            return Refuse(RejectionKind.Structural, "The " + role + " does not belong to this Umbraco mount; nothing was changed.");
        if (reference.IsMoving)
            return Refuse(RejectionKind.Structural, "The " + role + " must be named exactly; reload it and try again.");
        if (!ContentRefGate.NamesLocale(reference) || !_reads.Locales.Contains(reference.Locale, StringComparer.OrdinalIgnoreCase))
            return Refuse(RejectionKind.Structural, "Name one of this Umbraco site's languages for the " + role + "; nothing was changed.");
        if (!_reads.PackagePresent)
            return Refuse(RejectionKind.Structural, "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
        return null;
    }

    /// <summary>
    /// Root containers and blocks are refused without any request; null means the item may be
    /// treated as a page for the checks that follow.
    /// </summary>
    private MutationOutcome.Rejected? NotAPage(ContentRef reference)
    {
        if (UmbracoStoreIds.IsRoot(reference.ItemId))
            return Refuse(RejectionKind.Structural, "A root container of the Umbraco tree cannot be changed. Nothing was changed.");
        if (_reads.Blocks.DocumentOf(reference.ItemId) is not null)
            return Refuse(RejectionKind.Structural, BlockReason);
        return null;
    }

    /// <summary>
    /// Resolves the current user once, checks each permission in the order given and names the
    /// first one not granted, then checks the culture; callers pass a null culture for operations
    /// that do not depend on a language.
    /// </summary>
    private async Task<MutationOutcome.Rejected?> RightsAsync(string action, string? culture, CancellationToken cancellationToken, params string[] permissions)
    {
        var user = await _writers.OfAsync(_reader, cancellationToken).ConfigureAwait(false);
        foreach (var permission in permissions)
        {
            if (!UmbracoWriterRights.May(user, permission))
                return Refuse(RejectionKind.Authorization, $"Your Umbraco account may not {action} (its user groups do not grant {permission}). Nothing was changed.");
        }
        if (!user.MayWriteLocale(culture))
            return Refuse(RejectionKind.Authorization, "Your Umbraco account may not edit content in " + culture + " (its user groups do not allow that language). Nothing was changed.");
        return null;
    }

    /// <summary>
    /// Duplicate keys are removed before the fresh read, for instance when a requested key equals
    /// the parent key.
    /// </summary>
    private Task<IxrovikDocumentsResponse> ReadAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        => _reads.ReadDocumentsFreshAsync(_reader, ids.Distinct().ToArray(), cancellationToken);

    /// <summary>
    /// Checks refusal first, then existence, then whether the document's recycle-bin state matches
    /// the one expected; with the default expectation a page in the recycle bin is refused.
    /// </summary>
    private static (IxrovikDocument? Document, MutationOutcome.Rejected? Refused) Pick(IxrovikDocumentsResponse answer, Guid id, string role, bool trashed = false)
    {
        if (answer.Refused.Contains(id))
            return (null, Refuse(RejectionKind.Authorization, "Your Umbraco account may not read the " + role + ". Nothing was changed."));
        var document = answer.Items.FirstOrDefault(d => d.Id == id);
        if (document is null)
            return (null, Refuse(RejectionKind.Structural, "The " + role + " is not a page of this Umbraco site (or no longer exists). Nothing was changed."));
        if (document.IsTrashed != trashed)
            return (null, Refuse(RejectionKind.Structural, trashed
                ? "The " + role + " is not in Umbraco's recycle bin any more. Nothing was changed."
                : "The " + role + " is in Umbraco's recycle bin. Nothing was changed."));
        return (document, null);
    }

    /// <summary>
    /// A null parent type never allows a child; only the root case ignores the parent type.
    /// </summary>
    private static bool Allows(UmbracoTypeInfo? parentType, UmbracoTypeInfo type, bool atRoot)
        => atRoot ? type.AllowedAsRoot : parentType is not null && parentType.AllowedChildren.Contains(type.Id);

    /// <summary>
    /// Asks EnsureAsync for the type on every call, then keeps the result only when it is neither
    /// an element type nor a media type.
    /// </summary>
    private async Task<UmbracoTypeInfo?> PageTypeAsync(Guid typeId, CancellationToken cancellationToken)
    {
        await _reads.Types.EnsureAsync([typeId], [], false, cancellationToken).ConfigureAwait(false);
        return _reads.Types.Find(typeId) is { IsElement: false, IsMedia: false } found ? found : null;
    }

    /// <summary>
    /// Invariant types name their pages without a culture, so a null culture is returned for them.
    /// </summary>
    private static string? NameCulture(UmbracoTypeInfo type, string locale) => type.VariesByCulture ? locale : null;

    /// <summary>
    /// Culture matching is case-insensitive, and a null culture matches only a variant whose
    /// culture is also null; NotCreated variants count as having no name.
    /// </summary>
    private static string? NameIn(IxrovikDocument document, string? culture)
        => document.Variants
            .FirstOrDefault(v => string.Equals(v.Culture, culture, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(v.State, "NotCreated", StringComparison.Ordinal))
            ?.Name;

    /// <summary>
    /// A page counts as published if any variant is published, with or without pending changes.
    /// </summary>
    private static bool Published(IxrovikDocument document)
        => document.Variants.Any(v => v.State is "Published" or "PublishedPendingChanges");

    /// <summary>
    /// Every reference this class returns is unversioned and carries the native id derived from the
    /// key.
    /// </summary>
    private ContentRef Exact(Guid id, string locale)
        => new ContentRef(_reads.StoreId, id, locale, VersionSelector.Unversioned).WithNativeId(UmbracoStoreIds.NativeIdOf(id));

    private static RevisionToken Token(Guid document, long revision) => UmbracoRevisionTokens.Issue(document, revision);

    /// <summary>
    /// The content hash is passed only when the read item is at exactly the fenced revision;
    /// otherwise the journal receives null.
    /// </summary>
    private static string? HashAt(IxrovikDocument item, long revision) => item.Revision == revision ? item.ContentHash : null;

    /// <summary>
    /// Each fenced structural write is recorded under "document" with no local value deltas, and
    /// the journal runs the given write.
    /// </summary>
    private Task<UmbracoWriteAck> Structural(Guid id, long revision, string? contentHash, Func<Task<UmbracoWriteAck>> write, CancellationToken cancellationToken)
        => _reads.Journal.WriteAsync("document", id, revision, contentHash, Array.Empty<LocalWriteDelta>(), write, cancellationToken);

    /// <summary>
    /// Reads the children of a parent, or of the content root when the parent is null, in the order
    /// the tree returns them, and yields null once more than MaxChildren would be needed.
    /// </summary>
    private async Task<List<Guid>?> ChildrenAsync(Guid? parent, CancellationToken cancellationToken)
    {
        var management = _reader.Gateways.Management;
        var order = new List<Guid>();
        var skip = 0;
        while (true)
        {
            var page = parent is { } parentId
                ? await management.GetDocumentTreeChildrenAsync(parentId, skip, ChildPage, cancellationToken).ConfigureAwait(false)
                : await management.GetDocumentTreeRootAsync(skip, ChildPage, cancellationToken).ConfigureAwait(false);
            order.AddRange(page.Items.Select(i => i.Id));
            // An empty page or reaching the reported total ends the listing, before the limit
            // check, so exactly MaxChildren children is still accepted.
            if (page.Items.Count == 0 || order.Count >= page.Total)
                break;
            if (order.Count >= MaxChildren)
                return null;
            skip += ChildPage;
        }
        return order;
    }

    private static MutationOutcome.Rejected Refuse(RejectionKind kind, string message)
        => new(kind, message, null);

    /// <summary>True for the refusals after which the write may still have landed at the far end.</summary>
    private static bool MayHaveLanded(UmbracoRefusedException refused)
        => refused.Kind is UmbracoRefusalKind.Unreachable
            or UmbracoRefusalKind.ServerError or UmbracoRefusalKind.Unavailable;

    /// <summary>
    /// When the refusal leaves the write possibly landed and the request was sent, the target's
    /// placement is forgotten before the shared helper builds the outcome with the lane and probe.
    /// </summary>
    private MutationOutcome Refused(UmbracoRefusedException refused, string action, ContentOperation operation, ContentRef exact, Guid? lane, string probe)
    {
        if (MayHaveLanded(refused) && !UmbracoWriteAnswers.NotSent(refused))
            _reads.ForgetPlace([exact.ItemId]);
        return UmbracoWriteAnswers.AfterSend(refused, _reads, _lanes, exact, exact.ItemId, operation, probe, lane, NothingChanged,
            refusal => BadRequestReason(refusal, action), "page");
    }

    /// <summary>
    /// Used for refusals raised by reads and checks before any write, so the outcome states that
    /// nothing changed.
    /// </summary>
    private static MutationOutcome BeforeSend(UmbracoRefusedException refused)
        => UmbracoWriteAnswers.BeforeWrite(refused, NothingChanged, "page");

    /// <summary>
    /// Maps Umbraco's operation status for a refused write to a reason; any status not listed names
    /// the action and Umbraco's own reason.
    /// </summary>
    private static string BadRequestReason(UmbracoRefusal refusal, string action) => refusal.OperationStatus switch
    {
        "NotAllowed" => "Umbraco does not allow that: a page of this type may not be placed there (its document types allow other children). Nothing was changed.",
        "ParentInvalid" => "A page cannot be placed under itself or below itself. Nothing was changed.",
        "InTrash" => "The page or its destination is in Umbraco's recycle bin. Nothing was changed.",
        "NotInTrash" => "The page is not in Umbraco's recycle bin any more. Nothing was changed.",
        "SortingInvalid" => "Umbraco refused the new order of the children (the list changed meanwhile). Reload and try again. Nothing was changed.",
        "CannotMoveToRecycleBinWhenReferenced" or "CannotDeleteWhenReferenced" => "Other content refers to this page, and the Umbraco site is set to refuse deleting referenced content. Nothing was deleted.",
        "InvalidCulture" => "Umbraco does not know that language. Nothing was changed.",
        "InvalidOperation" => "Umbraco could not " + action + ": the page holds no version in that language. Nothing was changed.",
        _ => $"Umbraco refused to {action} ({refusal.Reason}). Nothing was changed.",
    };

    private static string Probe(string step, Guid document, long? revision)
        => "umb1-probe:" + step + ":" + document.ToString("D")
            + (revision is { } r ? "@" + r.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// The notice addresses the item in this store with no version, stamped with this backend id.
    /// </summary>
    private ChangeNotice OwnNotice(Guid id, string locale, ContentChangeKind kind, ChangeObservation observation)
        => new(new ContentItemAddress(_reads.StoreId, id), locale, null, kind, observation, _backendId);

    private void Report(Guid id, string locale, ContentChangeKind kind, ChangeObservation observation)
        => ContentChangeFeed.Report(_changes, OwnNotice(id, locale, kind, observation));

    /// <summary>
    /// A null parent is recorded as the content root, and the type key is written in "D" format.
    /// </summary>
    private static ChangeImage Image(string? name, Guid? parent, Guid? typeId)
        => new(name, null, parent ?? UmbracoStoreIds.ContentRoot, typeId?.ToString("D"), true);

    /// <summary>
    /// A revision token that cannot be read, or that names another document, is a conflict of the
    /// unreadable kind and nothing is requested.
    /// </summary>
    public async Task<MutationOutcome> DeleteAsync(ContentDeletion request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (Foreign(request.Target, "page") is { } foreign)
            return foreign;
        if (NotAPage(request.Target) is { } notAPage)
            return notAPage;
        if (!Fence(request.ExpectedRevision, request.Target.ItemId, out var revision))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Unreadable);
        // Trashing and permanent deletion share one path; only the write called and the receipt
        // returned differ.
        return await TrashCoreAsync(request.Target.Locale!, request.Target.ItemId, revision, request.IsPermanent, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A restore is the replay of the deletion receipt, so it is accepted only when that receipt
    /// offers an undo.
    /// </summary>
    public async Task<MutationOutcome> RestoreAsync(ContentRestore request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return await ReplayAsync(request.Deletion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the inverse step recorded in a receipt from this store. The receipt must come from this
    /// store, decode to a step for its first touched item, and carry an available undo; its fence
    /// comes from the receipt's new revision or else from the undo token.
    /// </summary>
    internal async Task<MutationOutcome> ReplayAsync(MutationReceipt receipt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // The first touched reference is the page the replay step must name; Made, Changed and the
        // trash receipt all put it first.
        var touched = receipt.Touched[0];
        if (!StringComparer.Ordinal.Equals(touched.StoreId, _reads.StoreId)
            || UmbracoStructureReplay.TryRead(receipt.ReplayPayload) is not { } step
            || step.Document != touched.ItemId)
            return Refuse(RejectionKind.Applicability, "This receipt was not issued by this Umbraco store. Nothing was changed.");
        if (receipt.Undo is UndoAvailability.Expired)
            return Refuse(RejectionKind.Structural, "The undo window for this change has passed.");
        if (receipt.Undo is UndoAvailability.Unavailable unavailable)
            return Refuse(RejectionKind.Structural, unavailable.Reason);
        // By here the undo is neither expired nor unavailable, so the token is taken from the
        // available undo when the receipt names no new revision.
        if (!Fence(receipt.NewRevision ?? RevisionToken.From(((UndoAvailability.Available)receipt.Undo).Token), step.Document, out var revision))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Unreadable);

        // Each step calls the same core used by the forward operation, with the receipt's revision
        // as fence.
        return step.Step switch
        {
            UmbracoStructureStep.Trash => await TrashCoreAsync(step.Locale, step.Document, revision, false, cancellationToken).ConfigureAwait(false),
            UmbracoStructureStep.Restore => await RestoreCoreAsync(step, revision, cancellationToken).ConfigureAwait(false),
            UmbracoStructureStep.Move => await MoveCoreAsync(step.Locale, step.Document, revision, step.Parent, cancellationToken).ConfigureAwait(false),
            UmbracoStructureStep.Rename => await RenameCoreAsync(step.Locale, step.Document, revision, step.Name!, cancellationToken).ConfigureAwait(false),
            UmbracoStructureStep.Place when step.Parent is null => await MoveAndPlaceAtRootAsync(step, cancellationToken).ConfigureAwait(false),
            _ => await PlaceCoreAsync(step.Locale, step.Document, revision, step.Parent!.Value, null,
                (children, _) => Recorded(step.Order, children), cancellationToken).ConfigureAwait(false),
        };
    }

    /// <summary>
    /// A placement whose former parent was the root is not replayed, since the root order is not
    /// written here.
    /// </summary>
    private static Task<MutationOutcome> MoveAndPlaceAtRootAsync(UmbracoStructureReplay step, CancellationToken cancellationToken)
        => Task.FromResult<MutationOutcome>(Refuse(RejectionKind.Structural, "The page came from the top of the content tree, whose order is set in Umbraco; move it back there in Umbraco. Nothing was changed."));

    /// <summary>
    /// Keeps the recorded order for children still present and appends any child not recorded.
    /// Recorded [A,B,C] against current children [C,D,A] gives [A,C,D].
    /// </summary>
    private static List<Guid> Recorded(IReadOnlyList<Guid> recorded, List<Guid> children)
        => recorded.Where(children.Contains).Concat(children.Where(c => !recorded.Contains(c))).ToList();

    /// <summary>
    /// Checks the delete right and reads the page, then writes under the page's lane with the
    /// caller's fence. Every page the acknowledgement names is forgotten along with the former
    /// parent, a Deleted notice is reported, and a non-permanent trash returns a Restore replay
    /// fenced by the trashed revision.
    /// </summary>
    private async Task<MutationOutcome> TrashCoreAsync(string locale, Guid id, long revision, bool permanent, CancellationToken cancellationToken)
    {
        var exact = Exact(id, locale);
        IxrovikDocument item;
        try
        {
            if (await RightsAsync("delete pages", null, cancellationToken, "Umb.Document.Delete").ConfigureAwait(false) is { } badRights)
                return badRights;
            // The page must be readable and outside the recycle bin; its parent, variants and
            // publication state are taken from this read.
            var (found, refused) = Pick(await ReadAsync([id], cancellationToken).ConfigureAwait(false), id, "page");
            if (refused is not null)
                return refused;
            item = found!;
        }
        catch (UmbracoRefusedException refused)
        {
            return BeforeSend(refused);
        }

        // The lane is held until the method returns, so writes to the same page do not overlap.
        using var lane = await _lanes.EnterAsync(id, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
            return Refuse(RejectionKind.Structural, UnconfirmedWriteReason);

        UmbracoWriteAck acknowledged;
        try
        {
            var management = _reader.Gateways.Management;
            var fence = new UmbracoFence(id, revision);
            // The fence is the caller's revision; the read item's hash is sent only if the read
            // matched that revision.
            acknowledged = await Structural(id, revision, HashAt(item, revision),
                () => permanent
                    ? management.DeleteDocumentAsync(id, fence, cancellationToken)
                    : management.MoveDocumentToRecycleBinAsync(id, fence, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // The probe step is "delete" or "trash" according to the write that was refused.
            return Refused(refused, "delete the page", ContentOperation.Delete, exact, id, Probe(permanent ? "delete" : "trash", id, revision));
        }

        var parent = item.Parent?.Id;
        // Keys other than the page's own that the acknowledgement names are taken as the pages
        // removed with it.
        var below = acknowledged.Revisions.Keys.Where(k => k != id).ToArray();
        _reads.ForgetPlace(new[] { id }.Concat(below).Concat(Parents(parent)));
        var published = Published(item);
        // The first variant that is invariant or in the request's locale supplies the name for the
        // notice.
        var name = item.Variants
            .FirstOrDefault(v => v.Culture is null || string.Equals(v.Culture, locale, StringComparison.OrdinalIgnoreCase))
            ?.Name;
        // The notice carries the before image and lists the page and every page removed with it.
        Report(id, locale, ContentChangeKind.Deleted,
            new ChangeObservation(ChangeOrigin.Local, Image(name, parent, item.DocumentType.Id), null, default, new[] { id }.Concat(below).ToArray()));
        var touched = new[] { exact }.Concat(below.Select(b => Exact(b, locale)));
        // A permanent delete returns no undo, no fence and no replay payload.
        if (permanent)
            return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Delete, touched,
                new UndoAvailability.Unavailable("The page was deleted permanently in Umbraco; it cannot be put back."), null, null, true));

        // Restore is fenced by the revision Umbraco named for the page in the recycle bin; without
        // one the restore must be done in Umbraco.
        UndoAvailability undo = acknowledged.RevisionOf(id) is { } trashed
            ? new UndoAvailability.Available(Token(id, trashed).Value)
            : new UndoAvailability.Unavailable("Umbraco named no revision for the page in its recycle bin, so its restore cannot be fenced; restore it in Umbraco.");
        // The replay payload records the former parent and whether the page was published, which
        // RestoreCoreAsync uses for its warning.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Delete,
            touched,
            undo,
            null,
            new UmbracoStructureReplay(UmbracoStructureStep.Restore, id, locale, parent, null, null, null, published).Format(),
            true,
            published ? new[] { RestoresUnpublishedNotice } : Array.Empty<string>()));
    }

    /// <summary>
    /// Checks the move right, then under the page's lane restores it to the recorded parent with
    /// the receipt's fence; no fresh read is made first. The receipt warns that the page comes back
    /// last, and unpublished if it had been published, and its replay sends the page to the recycle
    /// bin again.
    /// </summary>
    private async Task<MutationOutcome> RestoreCoreAsync(UmbracoStructureReplay step, long revision, CancellationToken cancellationToken)
    {
        var id = step.Document;
        var exact = Exact(id, step.Locale);
        try
        {
            if (await RightsAsync("restore pages from the recycle bin", null, cancellationToken, "Umb.Document.Move").ConfigureAwait(false) is { } badRights)
                return badRights;
        }
        catch (UmbracoRefusedException refused)
        {
            return BeforeSend(refused);
        }

        using var lane = await _lanes.EnterAsync(id, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
            return Refuse(RejectionKind.Structural, UnconfirmedWriteReason);

        UmbracoWriteAck acknowledged;
        try
        {
            acknowledged = await _reader.Gateways.Management.RestoreDocumentAsync(id, step.Parent, new UmbracoFence(id, revision), cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException gone) when (gone.Kind == UmbracoRefusalKind.NotFound)
        {
            // NotFound gets its own rejection, since the page, its former parent or the bin
            // contents are gone.
            return Refuse(RejectionKind.Structural, "The page is no longer in Umbraco's recycle bin (it was emptied, or the page or its former parent was deleted). Nothing was restored.");
        }
        catch (UmbracoRefusedException refused)
        {
            return Refused(refused, "restore the page", ContentOperation.Restore, exact, id, Probe("restore", id, revision));
        }

        // Pages named by the acknowledgement besides the restored one are treated as restored with
        // it and listed among the touched references.
        var below = acknowledged.Revisions.Keys.Where(k => k != id).ToArray();
        _reads.ForgetPlace(new[] { id }.Concat(below).Concat(Parents(step.Parent)));
        Report(id, step.Locale, ContentChangeKind.Structure,
            new ChangeObservation(ChangeOrigin.Local, null, Image(null, step.Parent, null)));
        RevisionToken? restored = acknowledged.RevisionOf(id) is { } r ? Token(id, r) : null;
        // This warning is attached to every restore; the published and missing-revision warnings
        // are added only when they apply.
        var warnings = new List<string> { "Umbraco places a restored page last among its siblings." };
        if (step.Published)
            warnings.Add("The page came back unpublished: Umbraco's recycle bin does not keep a page published. Publish it again.");
        if (restored is null)
            warnings.Add("Umbraco confirmed the restore without naming the page's new revision: reload before the next change.");
        UndoAvailability undo = restored is not null
            ? new UndoAvailability.Available(restored.Value)
            : new UndoAvailability.Unavailable("Umbraco named no revision for the restored page, so deleting it again cannot be fenced.");
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Restore,
            new[] { exact }.Concat(below.Select(b => Exact(b, step.Locale))),
            undo,
            restored,
            new UmbracoStructureReplay(UmbracoStructureStep.Trash, id, step.Locale).Format(),
            true,
            warnings));
    }

    /// <summary>
    /// Moves keep their name; a request carrying a new name is refused rather than split into a
    /// move and a rename.
    /// </summary>
    public async Task<MutationOutcome> MoveAsync(ContentMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (Foreign(request.Target, "page") is { } foreignPage)
            return foreignPage;
        if (Foreign(request.NewParent, "destination") is { } foreignDestination)
            return foreignDestination;
        if (request.NewName is not null)
            return Refuse(RejectionKind.Applicability, "This Umbraco store does not rename a page in the same operation as a move (a move with a new name is not declared). Nothing was moved.");
        if (NotAPage(request.Target) is { } notAPage)
            return notAPage;
        // Cheap destination checks (media root, block, the page itself) run before the fence is
        // read.
        if (Destination(request.NewParent, request.Target.ItemId) is { } badDestination)
            return badDestination;
        if (!Fence(request.ExpectedRevision, request.Target.ItemId, out var revision))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Unreadable);
        // The content root is sent as a null parent key, as for creation.
        return await MoveCoreAsync(request.Target.Locale!, request.Target.ItemId, revision, ParentKey(request.NewParent), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Places a page at an index among a parent's children, moving it across parents first when
    /// needed. Position counts in the list that includes the page: children [A,B,C,D] with B at 1
    /// and position 3 give [A,C,B,D]; position 0 gives [B,A,C,D]; position 4 gives [A,C,D,B];
    /// position 5 is refused.
    /// </summary>
    public async Task<MutationOutcome> MoveToPositionAsync(ContentPositionedMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (Foreign(request.Target, "page") is { } foreignPage)
            return foreignPage;
        if (Foreign(request.NewParent, "parent") is { } foreignParent)
            return foreignParent;
        if (NotAPage(request.Target) is { } notAPage)
            return notAPage;
        // The root has no revision to fence the placement against, so placing among top-level
        // pages is refused.
        if (UmbracoStoreIds.IsRoot(request.NewParent.ItemId))
            return Refuse(RejectionKind.Structural, "The order at the top of the Umbraco content tree is set in Umbraco (its root container has no revision to place against). Nothing was moved.");
        if (Destination(request.NewParent, request.Target.ItemId) is { } badDestination)
            return badDestination;
        // Both the page's and the parent's tokens must be readable and name their own items; the
        // parent revision is compared with a fresh read in PlaceCoreAsync.
        if (!Fence(request.ExpectedRevision, request.Target.ItemId, out var revision)
            || !Fence(request.ExpectedParentRevision, request.NewParent.ItemId, out var parentRevision))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Unreadable);

        var position = request.Position;
        return await PlaceCoreAsync(request.Target.Locale!, request.Target.ItemId, revision, request.NewParent.ItemId, parentRevision,
            (children, item) =>
            {
                // A position above the child count yields null, which PlaceCoreAsync turns into a
                // rejection.
                if (position > children.Count)
                    return null;
                var at = children.IndexOf(item);
                var order = children.Where(id => id != item).ToList();
                // The index is lowered by one when the page stood before it, because removing the
                // page shifts later siblings down; across parents the page was appended last, so
                // it always stood after.
                order.Insert(Math.Min(position > at ? position - 1 : position, order.Count), item);
                return order;
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames go through RenameCoreAsync, which reads the page and decides the culture from its
    /// type.
    /// </summary>
    public async Task<MutationOutcome> RenameAsync(ContentRename request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (Foreign(request.Target, "page") is { } foreign)
            return foreign;
        if (NotAPage(request.Target) is { } notAPage)
            return notAPage;
        if (!Fence(request.ExpectedRevision, request.Target.ItemId, out var revision))
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Unreadable);
        return await RenameCoreAsync(request.Target.Locale!, request.Target.ItemId, revision, request.NewName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks move and create rights, reads page and destination in one request and confirms the
    /// destination allows the page type. A page already under that parent succeeds without a write
    /// and without undo; otherwise the move is written under the lane and the receipt's replay
    /// moves it back to its former parent.
    /// </summary>
    private async Task<MutationOutcome> MoveCoreAsync(string locale, Guid id, long revision, Guid? parentKey, CancellationToken cancellationToken)
    {
        var exact = Exact(id, locale);
        IxrovikDocument item;
        try
        {
            if (await RightsAsync("move pages", null, cancellationToken, "Umb.Document.Move", "Umb.Document.Create").ConfigureAwait(false) is { } badRights)
                return badRights;
            var keys = parentKey is { } parentId ? new[] { id, parentId } : new[] { id };
            var answer = await ReadAsync(keys, cancellationToken).ConfigureAwait(false);
            var (found, refused) = Pick(answer, id, "page");
            if (refused is not null)
                return refused;
            item = found!;
            if (await DestinationAllowsAsync(answer, parentKey, item, cancellationToken).ConfigureAwait(false) is { } notAllowed)
                return notAllowed;
        }
        catch (UmbracoRefusedException refused)
        {
            return BeforeSend(refused);
        }

        var from = item.Parent?.Id;
        // Both null means the page already sits at the top of the tree, which is also treated as
        // nothing to move.
        if (from == parentKey)
            return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Move, exact,
                new UndoAvailability.Unavailable("The page already was under that parent; nothing moved."),
                Token(id, item.Revision), null, true, new[] { "Nothing was moved: the page already is under that parent." }));

        using var lane = await _lanes.EnterAsync(id, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
            return Refuse(RejectionKind.Structural, UnconfirmedWriteReason);

        UmbracoWriteAck acknowledged;
        try
        {
            acknowledged = await Structural(id, revision, HashAt(item, revision),
                () => _reader.Gateways.Management.MoveDocumentAsync(id, parentKey, new UmbracoFence(id, revision), cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            return Refused(refused, "move the page", ContentOperation.Move, exact, id, Probe("move", id, revision));
        }

        _reads.ForgetPlace(new[] { id }.Concat(Parents(from, parentKey)));
        // The invariant name is preferred; a culture-varying page falls back to its name in the
        // request's locale.
        var name = NameIn(item, null)
            ?? item.Variants.FirstOrDefault(v => string.Equals(v.Culture, locale, StringComparison.OrdinalIgnoreCase))?.Name;
        Report(id, locale, ContentChangeKind.Moved,
            new ChangeObservation(ChangeOrigin.Local,
                Image(name, from, item.DocumentType.Id),
                Image(name, parentKey, item.DocumentType.Id),
                from ?? UmbracoStoreIds.ContentRoot));
        return new MutationOutcome.Succeeded(Changed(ContentOperation.Move, exact, acknowledged.RevisionOf(id),
            new UmbracoStructureReplay(UmbracoStructureStep.Move, id, locale, from), "move"));
    }

    /// <summary>
    /// Reads page and parent, checks ancestry, the parent fence, rights and allowed children, lists
    /// the parent's children and asks arrange for the new order. Across parents it sends a move
    /// then a sort; within one parent only the sort. The replay records the former parent and its
    /// sibling order.
    /// </summary>
    private async Task<MutationOutcome> PlaceCoreAsync(string locale, Guid id, long revision, Guid parentId, long? parentRevision,
        Func<List<Guid>, Guid, List<Guid>?> arrange, CancellationToken cancellationToken)
    {
        var exact = Exact(id, locale);
        IxrovikDocument item;
        Guid? from;
        List<Guid> order;
        List<Guid> fromOrder;
        try
        {
            var answer = await ReadAsync(new[] { id, parentId }, cancellationToken).ConfigureAwait(false);
            var (found, refused) = Pick(answer, id, "page");
            if (refused is not null)
                return refused;
            item = found!;
            var (parent, parentRefused) = Pick(answer, parentId, "parent");
            if (parentRefused is not null)
                return parentRefused;
            // The parent's ancestors must not include the page, so a page cannot be placed under
            // one of its own descendants.
            if (parent!.Ancestors.Any(a => a.Id == id))
                return Refuse(RejectionKind.Structural, "A page cannot be placed under itself or below itself. Nothing was moved.");
            // A parent whose fresh revision differs from the caller's expected one is a changed
            // conflict carrying the current token.
            if (parentRevision is { } expected && parent.Revision != expected)
                return new MutationOutcome.Conflict(Token(parentId, parent.Revision), ContentRevisionConflictKind.Changed);

            from = item.Parent?.Id;
            var across = from != parentId;
            // Sorting within one parent needs only the sort right; crossing parents also needs
            // move and create.
            var permissions = across
                ? new[] { "Umb.Document.Sort", "Umb.Document.Move", "Umb.Document.Create" }
                : new[] { "Umb.Document.Sort" };
            if (await RightsAsync("move and sort pages", null, cancellationToken, permissions).ConfigureAwait(false) is { } badRights)
                return badRights;
            if (across && await DestinationAllowsAsync(answer, parentId, item, cancellationToken).ConfigureAwait(false) is { } notAllowed)
                return notAllowed;

            var children = await ChildrenAsync(parentId, cancellationToken).ConfigureAwait(false);
            if (children is null)
                return Refuse(RejectionKind.Structural, $"The parent holds more than {MaxChildren} pages; place this one in Umbraco. Nothing was moved.");
            var before = children.ToList();
            // When crossing parents the page is appended to the new siblings, so arrange always
            // sees the page in the list it reorders.
            if (across)
                children.Add(id);
            var arranged = arrange(children, id);
            if (arranged is null)
                return Refuse(RejectionKind.Structural, "That position lies beyond the parent's children. Nothing was moved.");
            order = arranged;
            // Across parents the former parent's children are listed for the undo order; a former
            // parent with too many children records an empty list, so Recorded later keeps the
            // current order.
            fromOrder = across
                ? await ChildrenAsync(from, cancellationToken).ConfigureAwait(false) ?? new List<Guid>()
                : before;
            // Within one parent an unchanged order succeeds without a write and without undo.
            if (!across && order.SequenceEqual(before))
                return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.MoveToPosition, exact,
                    new UndoAvailability.Unavailable("The page already stood there; nothing moved."),
                    Token(id, item.Revision), null, true, new[] { "Nothing was moved: the page already stands at that position." }));
        }
        catch (UmbracoRefusedException refused)
        {
            return BeforeSend(refused);
        }

        using var lane = await _lanes.EnterAsync(id, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
            return Refuse(RejectionKind.Structural, UnconfirmedWriteReason);

        var management = _reader.Gateways.Management;
        // One fence, built from the caller's revision, is used for both the move and the sort.
        var fence = new UmbracoFence(id, revision);
        var undo = new UmbracoStructureReplay(UmbracoStructureStep.Place, id, locale, from, fromOrder);
        long? written = null;
        MutationReceipt? moved = null;
        // The move happens first so that the sort below can include the page among the new
        // parent's children.
        if (from != parentId)
        {
            try
            {
                var movedAck = await Structural(id, revision, HashAt(item, revision),
                    () => management.MoveDocumentAsync(id, parentId, fence, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                written = movedAck.RevisionOf(id);
                // This receipt stands as the completed step if the sort is refused afterwards.
                moved = Changed(ContentOperation.Move, exact, written, new UmbracoStructureReplay(UmbracoStructureStep.Move, id, locale, from), "move");
            }
            catch (UmbracoRefusedException refused)
            {
                return Refused(refused, "move the page", ContentOperation.MoveToPosition, exact, id, Probe("move", id, revision));
            }
        }

        try
        {
            // The whole arranged list of the parent's children is sent in one sort request.
            var sorted = await Structural(id, revision, HashAt(item, revision),
                () => management.SortDocumentsAsync(parentId, order, fence, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            // The sort's revision wins when it names one; otherwise the move's revision, if any,
            // is kept.
            written = sorted.RevisionOf(id) ?? written;
        }
        catch (UmbracoRefusedException refused) when (moved is not null)
        {
            _reads.ForgetPlace(new[] { id }.Concat(Parents(from, parentId)));
            if (MayHaveLanded(refused) && !UmbracoWriteAnswers.NotSent(refused))
                _lanes.Bar(id);
            return new MutationOutcome.Partial(
                [new("The page was moved under its new parent (placed last).", moved)],
                [new("Placing it at the position asked for: " + refused.Refusal.Reason, null)]);
        }
        catch (UmbracoRefusedException refused)
        {
            return Refused(refused, "sort the pages", ContentOperation.MoveToPosition, exact, id, Probe("sort", id, revision));
        }

        // Placement is forgotten for the page, its former parent and its new parent.
        _reads.ForgetPlace(new[] { id }.Concat(Parents(from, parentId)));
        var name = item.Variants
            .FirstOrDefault(v => v.Culture is null || string.Equals(v.Culture, locale, StringComparison.OrdinalIgnoreCase))
            ?.Name;
        Report(id, locale, ContentChangeKind.Moved,
            new ChangeObservation(ChangeOrigin.Local,
                Image(name, from, item.DocumentType.Id),
                Image(name, parentId, item.DocumentType.Id),
                from ?? UmbracoStoreIds.ContentRoot));
        // The receipt's undo is the Place step built before the writes, not the Move step of the
        // partial outcome.
        return new MutationOutcome.Succeeded(Changed(ContentOperation.MoveToPosition, exact, written, undo, "move"));
    }

    /// <summary>
    /// Validates the trimmed name, reads the page, derives the name culture from its type and
    /// requires a current name in it before checking update rights. Equal names succeed without a
    /// write; otherwise a fenced patch replaces the variant name, and the replay renames back to
    /// the old name in the same culture.
    /// </summary>
    private async Task<MutationOutcome> RenameCoreAsync(string locale, Guid id, long revision, string requestedName, CancellationToken cancellationToken)
    {
        var exact = Exact(id, locale);
        var name = requestedName.Trim();
        if (name.Length is 0 or > MaxNameLength)
            return Refuse(RejectionKind.Validation, $"An Umbraco page name has 1 to {MaxNameLength} characters. Nothing was renamed.");

        IxrovikDocument item;
        string? culture;
        string oldName;
        try
        {
            var (found, refused) = Pick(await ReadAsync([id], cancellationToken).ConfigureAwait(false), id, "page");
            if (refused is not null)
                return refused;
            item = found!;
            if (await PageTypeAsync(item.DocumentType.Id, cancellationToken).ConfigureAwait(false) is not { } type)
                return Refuse(RejectionKind.Structural, "This is not a page. Nothing was renamed.");
            culture = NameCulture(type, locale);
            if (NameIn(item, culture) is not { } current)
                return Refuse(RejectionKind.Structural, $"The page has no {locale} version to rename; it gets a {locale} name when it is created in that language. Nothing was renamed.");
            oldName = current;
            // Rights are checked with the derived culture, so a culture-varying page also needs
            // that language to be writable.
            if (await RightsAsync("rename pages", culture, cancellationToken, "Umb.Document.Update").ConfigureAwait(false) is { } badRights)
                return badRights;
        }
        catch (UmbracoRefusedException refused)
        {
            return BeforeSend(refused);
        }

        // The comparison is ordinal, so a change of letter case alone is written as a rename.
        if (string.Equals(oldName, name, StringComparison.Ordinal))
            return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Rename, exact,
                new UndoAvailability.Unavailable("The page already had that name; nothing changed."),
                Token(id, item.Revision), null, true, new[] { "Nothing was renamed: the page already has that name." }));

        using var lane = await _lanes.EnterAsync(id, cancellationToken).ConfigureAwait(false);
        if (lane.IsBarred)
            return Refuse(RejectionKind.Structural, UnconfirmedWriteReason);

        UmbracoWriteAck acknowledged;
        try
        {
            acknowledged = await Structural(id, revision, HashAt(item, revision),
                () => _reader.Gateways.Management.PatchDocumentAsync(
                    id,
                    [UmbracoPatchOperation.Replace(UmbracoPatchPaths.VariantName(culture), JsonValue.Create(name)!)],
                    new UmbracoFence(id, revision),
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            return Refused(refused, "rename the page", ContentOperation.Rename, exact, id, Probe("rename", id, revision));
        }

        // Both the page's cached values and its placement are forgotten after a rename.
        _reads.Forget(id);
        _reads.ForgetPlace([id]);
        // The notice carries before and after images and the old name.
        Report(id, locale, ContentChangeKind.Renamed,
            new ChangeObservation(ChangeOrigin.Local,
                Image(oldName, item.Parent?.Id, item.DocumentType.Id),
                Image(name, item.Parent?.Id, item.DocumentType.Id),
                default, null, null, null, true, oldName));
        return new MutationOutcome.Succeeded(Changed(ContentOperation.Rename, exact, acknowledged.RevisionOf(id),
            new UmbracoStructureReplay(UmbracoStructureStep.Rename, id, locale, null, null, culture, oldName), "rename"));
    }

    /// <summary>
    /// Builds the receipt for a move, placement or rename: a named revision gives both the undo
    /// fence and the new revision, and without one the undo is unavailable and a reload warning is
    /// attached.
    /// </summary>
    private static MutationReceipt Changed(ContentOperation operation, ContentRef exact, long? revision, UmbracoStructureReplay undo, string what)
    {
        RevisionToken? token = revision is { } r ? Token(exact.ItemId, r) : null;
        UndoAvailability availability = token is not null
            ? new UndoAvailability.Available(token.Value)
            : new UndoAvailability.Unavailable("Umbraco confirmed the " + what + " without naming the page's new revision, so its undo cannot be fenced.");
        return new MutationReceipt(
            operation,
            exact,
            availability,
            token,
            undo.Format(),
            true,
            token is not null
                ? Array.Empty<string>()
                : new[] { "Umbraco confirmed the " + what + " without naming the page's new revision: reload before the next change." });
    }

    /// <summary>
    /// True only when the token reads as an Umbraco revision token and names the same document.
    /// </summary>
    private static bool Fence(RevisionToken? token, Guid document, out long revision)
        => UmbracoRevisionTokens.TryRead(token, out var named, out revision) && named == document;

    /// <summary>
    /// Refuses a media root, a block, or the page itself as destination without any request; deeper
    /// descendants are caught later by DestinationAllowsAsync or PlaceCoreAsync.
    /// </summary>
    private MutationOutcome.Rejected? Destination(ContentRef parent, Guid page)
    {
        if (parent.ItemId == UmbracoStoreIds.MediaRoot || _reads.Blocks.DocumentOf(parent.ItemId) is not null)
            return Refuse(RejectionKind.Structural, "A page goes under a page or at the top of the content tree. Nothing was moved.");
        if (parent.ItemId == page)
            return Refuse(RejectionKind.Structural, "A page cannot be placed under itself. Nothing was moved.");
        return null;
    }

    /// <summary>
    /// Checks a destination from an existing answer: readable, not inside the page's subtree, and
    /// of a type that allows the page's type, or the root when the key is null.
    /// </summary>
    private async Task<MutationOutcome.Rejected?> DestinationAllowsAsync(IxrovikDocumentsResponse answer, Guid? parentKey, IxrovikDocument item, CancellationToken cancellationToken)
    {
        UmbracoTypeInfo? parentType = null;
        if (parentKey is { } parentId)
        {
            var (parent, refused) = Pick(answer, parentId, "destination");
            if (refused is not null)
                return refused;
            if (parent!.Ancestors.Any(a => a.Id == item.Id))
                return Refuse(RejectionKind.Structural, "A page cannot be placed below itself. Nothing was moved.");
            parentType = await PageTypeAsync(parent.DocumentType.Id, cancellationToken).ConfigureAwait(false);
        }
        if (await PageTypeAsync(item.DocumentType.Id, cancellationToken).ConfigureAwait(false) is not { } type)
            return Refuse(RejectionKind.Structural, "This is not a page. Nothing was moved.");
        if (!Allows(parentType, type, atRoot: parentKey is null))
            return Refuse(RejectionKind.Structural, $"Umbraco does not allow a '{type.Name}' page {(parentKey is null ? "at the top of the content tree" : "under this parent")}. Nothing was moved.");
        return null;
    }

    private static Guid? ParentKey(ContentRef parent)
        => parent.ItemId == UmbracoStoreIds.ContentRoot ? null : parent.ItemId;

    /// <summary>
    /// Drops null parents, so a root side of a move adds nothing to the placement keys to forget.
    /// </summary>
    private static IEnumerable<Guid> Parents(params Guid?[] parents)
        => parents.Where(p => p.HasValue).Select(p => p!.Value);

    /// <summary>
    /// Validates the block type, the account's settings access and an optional picture medium, then
    /// reads the block data types and compares their combined thumbnail revision with the expected
    /// one. Each data type whose thumbnail differs is written in turn; a refusal on the first write
    /// answers through AfterSend, and a later refusal yields a partial outcome.
    /// </summary>
    public async Task<MutationOutcome> SetThumbnailAsync(ContentThumbnailChange request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var target = request.Target;
        if (Foreign(target, "component type") is { } foreign)
            return foreign;
        // The expected revision must read as a thumbnail token that names this element type;
        // otherwise the conflict is unreadable.
        if (!UmbracoBlockThumbnails.TryRead(request.ExpectedRevision, out var named) || named != target.ItemId)
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Unreadable);

        // Stays null when the request names no medium, and holders are then written with a null
        // thumbnail.
        string? thumbnail = null;
        UmbracoTypeInfo type;
        IReadOnlyList<UmbracoDataType>? dataTypes;
        try
        {
            if (await ElementTypeAsync(target.ItemId, cancellationToken).ConfigureAwait(false) is not { } element)
                return Refuse(RejectionKind.Structural, "The coordinate names no element type of this Umbraco site: a thumbnail is kept for a block type, not for a page, a medium or one block. Nothing was changed.");
            type = element;
            if (!UmbracoBlockThumbnails.MaySetThumbnails(await _writers.OfAsync(_reader, cancellationToken).ConfigureAwait(false)))
                return Refuse(RejectionKind.Authorization, "Your Umbraco account has no access to the Settings section, so it may not change a block type's thumbnail (Umbraco keeps it in the data type). Nothing was changed.");
            if (request.Medium is { } medium)
            {
                if (!StringComparer.Ordinal.Equals(medium.StoreId, _reads.StoreId))
                    return Refuse(RejectionKind.Structural, "The thumbnail's medium is an item of another store; a block type is pictured with a medium of its own site. Nothing was changed.");
                var file = await _reads.MediumAsync(_reader, medium.ItemId, false, cancellationToken).ConfigureAwait(false);
                // The medium must be a readable media item outside the recycle bin and not of a
                // folder type; only then is its source taken.
                var source = file is { Kind: UmbracoItemKind.Media, Decision: UmbracoReadDecision.Readable, IsTrashed: false }
                    && (_reads.Types.Find(file.TypeId) is not { } fileType || !UmbracoMediaValues.IsFolderType(fileType))
                    ? UmbracoMediaValues.Source(file)
                    : null;
                if (source is null)
                    return Refuse(RejectionKind.Structural, "The thumbnail's medium is no file of this site's media library that your Umbraco account may read. Nothing was changed.");
                if (!UmbracoBlockThumbnails.IsPicture(UmbracoMediaValues.ExtensionOf(file!)))
                    return Refuse(RejectionKind.Structural, "The thumbnail's medium is no picture the Umbraco back office can draw. Nothing was changed.");
                thumbnail = UmbracoBlockThumbnails.PathOf(source);
            }
            // A null list means too many data types to read, refused below with TooManyDataTypes.
            dataTypes = await _reads.Types.BlockDataTypesAsync(true, cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            return UmbracoWriteAnswers.BeforeWrite(refused, NothingChanged, "component type");
        }

        if (dataTypes is null)
            return Refuse(RejectionKind.Structural, UmbracoBlockThumbnails.TooManyDataTypes);
        var holders = UmbracoBlockThumbnails.Holders(dataTypes, type.Id);
        if (holders.Count == 0)
            return Refuse(RejectionKind.Structural, "No Block Grid, Block List or rich text data type of this Umbraco site offers '" + type.Name + "' as a block, and Umbraco keeps a block type's thumbnail there. Nothing was changed.");
        // The revision is computed from all holders of the type, so a change to any of them since
        // the caller read it is a conflict.
        var current = UmbracoBlockThumbnails.Revision(type.Id, holders);
        if (!current.Equals(request.ExpectedRevision))
            return new MutationOutcome.Conflict(current, ContentRevisionConflictKind.Changed);

        var written = new List<MutationStep>();
        // Only data types whose current thumbnail for this type differs from the requested one are
        // written.
        var pending = dataTypes
            .Where(d => holders.Any(h => h.DataTypeId == d.Id && !string.Equals(h.Thumbnail, thumbnail, StringComparison.Ordinal)))
            .ToArray();
        for (var i = 0; i < pending.Length; i++)
        {
            var updated = UmbracoBlockThumbnails.WithThumbnail(pending[i], type.Id, thumbnail);
            try
            {
                await _reader.Gateways.Management.UpdateDataTypeAsync(updated, cancellationToken).ConfigureAwait(false);
            }
            catch (UmbracoRefusedException refused)
            {
                // When nothing has been written yet, the refusal is handled like any single write,
                // with a probe naming the data type and the block type.
                if (written.Count == 0)
                    return UmbracoWriteAnswers.AfterSend(refused, _reads, _lanes, target, updated.Id, ContentOperation.SetThumbnail,
                        "umbt1-probe:" + updated.Id.ToString("D") + "@" + type.Id.ToString("D"), null, NothingChanged,
                        r => "Umbraco refused the data type's configuration (" + r.Reason + "). Nothing was changed.", "data type");
                // Steps already written are kept; the refused data type reports Umbraco's reason
                // and each later one is reported as not written.
                return new MutationOutcome.Partial(
                    written,
                    pending.Skip(i).Select(d => new MutationStep(
                        $"The thumbnail of '{type.Name}' in the data type '{d.Name}': "
                            + (d.Id == updated.Id ? refused.Refusal.Reason : "not written after the refusal above"),
                        null)));
            }
            // The updated data type is kept in the type cache, and the final revision below reads
            // it from there.
            _reads.Types.Keep(updated);
            written.Add(new MutationStep(
                $"The thumbnail of '{type.Name}' was written in the data type '{updated.Name}'.",
                new MutationReceipt(ContentOperation.SetThumbnail, target,
                    new UndoAvailability.Unavailable("This bookkeeping write records no undo: a thumbnail set records none in any store."),
                    null, null, true)));
        }

        // Recomputes the revision from the cached data types where present and the read ones
        // otherwise, so the receipt's token reflects the thumbnails just written.
        var revision = UmbracoBlockThumbnails.Revision(type.Id,
            UmbracoBlockThumbnails.Holders(dataTypes.Select(d => _reads.Types.DataType(d.Id) ?? d), type.Id));
        return new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.SetThumbnail, target,
            new UndoAvailability.Unavailable("This bookkeeping write records no undo: a thumbnail set records none in any store."),
            revision, null, true));
    }

    /// <summary>
    /// Asks for the type only when it is not cached, and yields it only when it is an element type.
    /// </summary>
    private async Task<UmbracoTypeInfo?> ElementTypeAsync(Guid id, CancellationToken cancellationToken)
    {
        if (_reads.Types.Find(id) is null)
            await _reads.Types.EnsureAsync([id], [], false, cancellationToken).ConfigureAwait(false);
        return _reads.Types.Find(id) is { IsElement: true } found ? found : null;
    }

    /// <summary>
    /// Matches any run of whitespace; FitName replaces each run with a single space.
    /// </summary>
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Copy, placement and thumbnail setting are declared multi-step because each can send more
    /// than one write and return a partial outcome; every other declared operation sends one write.
    /// </summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
    [
        new(ContentOperation.Create, OperationGuarantee.Atomic),
        new(ContentOperation.CreateFolder, OperationGuarantee.Atomic),
        new(ContentOperation.Copy, OperationGuarantee.MultiStep),
        new(ContentOperation.Move, OperationGuarantee.Atomic),
        new(ContentOperation.MoveToPosition, OperationGuarantee.MultiStep),
        new(ContentOperation.Rename, OperationGuarantee.Atomic),
        new(ContentOperation.Delete, OperationGuarantee.Atomic),
        new(ContentOperation.Restore, OperationGuarantee.Atomic),
        new(ContentOperation.SetThumbnail, OperationGuarantee.MultiStep),
    ];
}
