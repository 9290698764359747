using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Writes;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Publishing for TYPO3 (CAP/015 §B4,§62). TYPO3 has no unpublish and no archive and keeps no booking
/// of dated publications (Migration-Guide-12.3/Feature-104332, §6), so those answer as
/// <see cref="MutationOutcome.Rejected"/> the way the Kit connector does; the publish answers against
/// the one graph the TYPO3 answer names, and its rejections keep the connector's own meaning. Every
/// refusal names its reason.
/// </summary>
internal sealed class Typo3Publishing : IContentPublishing
{
    /// <summary>What a publish cannot answer with undo, because TYPO3 has no undo operation.</summary>
    internal const string NoReplayReason =
        "TYPO3 has no unpublish: a published change is taken back by editing the page again and publishing that.";

    /// <summary>What a publish without the revision the editor saw still warns about, under it.</summary>
    internal const string UnfencedWarning =
        "This publish named no revision you saw, so TYPO3 published the page as the workspace holds it now, without comparing it with what you saw.";

    /// <summary>What Ixrovik says back about carrying content outside its page.</summary>
    internal const string ElementReason =
        "In TYPO3 content is published with its page: publish the page that holds it.";

    /// <summary>What Ixrovik says back about a file the way TYPO3 does not version one.</summary>
    internal const string FileReason =
        "TYPO3 keeps files outside workspaces: a stored file is public at once, so there is nothing to publish.";

    /// <summary>What Ixrovik says back to an unpublish.</summary>
    internal const string UnpublishUnsupportedReason =
        "TYPO3 has no unpublish: hide the page (its 'hidden' field) and publish that, or delete it and publish its parent. Nothing was unpublished.";

    /// <summary>What Ixrovik says back to archiving.</summary>
    internal const string ArchiveUnsupportedReason =
        "TYPO3 keeps no archive state: a page is hidden or deleted, and either is published like any other change. Nothing was changed.";

    /// <summary>What Ixrovik says back to publishing restrictions.</summary>
    internal const string RestrictionsUnsupportedReason =
        "Ixrovik keeps no publishing restrictions for TYPO3: a page's start and end times are its own fields, edited and published like any other. Nothing was written.";

    /// <summary>What Ixrovik says back to scheduled publishing.</summary>
    internal const string ScheduleUnsupportedReason =
        "Ixrovik does not book TYPO3 publications for later: scheduled publishing is not part of this integration. Nothing was booked.";

    /// <summary>Every operation this owner can over TYPO3: publish and revision rebind, at their whole-item grade.</summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
    [
        new(ContentOperation.Publish, OperationGuarantee.Atomic),
        new(ContentOperation.PublishFence, OperationGuarantee.Atomic),
    ];

    /// <summary>The one publish target of TYPO3: Ixrovik controls the item's whole workspace graph.</summary>
    public static ContentPublishTarget Site { get; } = new(
        "typo3:live", "TYPO3 live site", true, null, null);

    private readonly Typo3StoreReads _reads;
    private readonly MountReader _reader;
    private readonly Typo3.Writes.Typo3Writes _writes;
    private readonly Integrations.Kit.ContentChangeFeed? _changes;

    internal Typo3Publishing(
        Typo3StoreReads reads, MountReader reader, Typo3.Writes.Typo3Writes writes,
        Integrations.Kit.ContentChangeFeed? changes)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _changes = changes;
    }

    /// <summary>TYPO3 publishes one page of one site; it neither publishes a whole site nor a part of a page.</summary>
    public PublicationScheduleScopes PublishScopes => PublicationScheduleScopes.Item;

    /// <summary>The workspace rule that governs one page in one language, as this read names it.</summary>
    internal string NoteFor(Typo3Language language) => language.Id == 0
        ? $"TYPO3 publishes this page in {language.Title} with the changed content on it in that language, " +
          $"the values every language shares, the translations that hold only values TYPO3 keeps in step, " +
          $"and the deletion of subpages deleted below it. Content moved to or from another page goes live on both pages."
        : $"TYPO3 publishes this page in {language.Title} only: its {language.Title} version and the changed content on it in {language.Title}; the other languages stay as the live site shows them.";

    /// <summary>The one live site, named by the one TYPO3 the connector has bound, when the read names this version.</summary>
    public IReadOnlyList<ContentPublishTarget> TargetsFor(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        var language = Served(reference);
        // An empty list means this connector offers no target for the reference: another store,
        // the pages root, an unknown locale, or no reader.
        if (language is null || !_reader.Reads)
        {
            return Array.Empty<ContentPublishTarget>();
        }

        var point = _reads.Point(_reader, reference.ItemId, language.Id, nameof(TargetsFor));
        // Only a page with a version in the served language has a target. Content elements, files
        // and missing pages get none.
        if (point is null || point.Kind != Typo3ItemKind.Page || point.Coordinate(language.Id) is not { } coordinate)
        {
            return Array.Empty<ContentPublishTarget>();
        }

        // TYPO3 says whether your user may publish here: in a staging workspace only the owners do,
        // and a user may publish only a page they could edit live. Naming the reason is more honest
        // than offering a publish that is certain to be refused, and it is all the question costs.
        if (coordinate.Access is { Publish: false })
        {
            return
            [
                new ContentPublishTarget(
                    Site.Key, Site.DisplayName, false,
                    "TYPO3's workspace publish rule does not let your backend user publish here (in this workspace only its owners publish, or your user lacks the right to edit the live site).",
                    null),
            ];
        }

        return [new ContentPublishTarget(Site.Key, Site.DisplayName, true, null, NoteFor(language))];
    }

    /// <summary>Unpublished when a page has a version in the served language and no live counterpart yet.</summary>
    public ContentPublishState StateOf(ContentRef reference, ContentPublishTarget target)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(target);
        var language = Served(reference);
        // A target other than Site, compared by equality, is not this connector's, so its state is
        // Unknown.
        if (language is null || !Site.Equals(target) || !_reader.Reads)
        {
            return ContentPublishState.Unknown;
        }

        var point = _reads.Point(_reader, reference.ItemId, language.Id, nameof(StateOf));
        // A page that is missing or has no version in the served language reports Unknown rather
        // than Unpublished.
        return point?.Coordinate(language.Id) is { } coordinate
            ? Typo3ContentBrowse.PublicationOf(coordinate)
            : ContentPublishState.Unknown;
    }

    /// <summary>
    /// Publishes one TYPO3 page: its changed content in the served language, its values every language
    /// shares, its workspace translations, the deletion of pages deleted below it, and, when asked, the
    /// page's area, as one TYPO3 2.0 publish. Each page carrying unchanged content in the workspace, and
    /// each macro TYPO3's processor published by moving content between two pages, goes live as well,
    /// and every one of them is named in the receipt: nothing TYPO3 publishes is hidden.
    /// </summary>
    public async Task<MutationOutcome> PublishAsync(
        ContentPublishRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var reference = request.Reference;

        var missing = Integrations.Kit.PublishRequestChecks.Refusal(
            _reads.StoreId, "TYPO3", Site, reference, request.Target, "publish",
            "Nothing was published.", locale => _reads.Schema.LanguageOf(locale) is not null);
        if (missing is not null)
        {
            return missing;
        }

        // The pages root is refused before the reader check, so a site-wide publish gets the same
        // reason whoever asks.
        if (reference.ItemId == _reads.PagesRoot)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability,
                "The pages of a TYPO3 site are not published all at once: publish a page.");
        }

        // Nothing is read or sent unless the mount reads as the person's own linked backend user.
        if (!_reader.Reads)
        {
            return Refuse(MutationOutcome.RejectionKind.Authorization,
                "TYPO3 is read only as your own linked backend user; open this item in your own view.");
        }

        // The null-forgiving operator holds because Refusal already returned for any locale
        // LanguageOf cannot resolve.
        var language = _reads.Schema.LanguageOf(reference.Locale)!;
        var item = await _reads.ItemAsync(_reader, reference.ItemId, language.Id, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability,
                "This page no longer exists in the TYPO3 workspace, or your backend user may not read it.");
        }

        // Files are checked before the general non-page case so they get FileReason rather than
        // ElementReason.
        if (item.Kind == Typo3ItemKind.File)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability, FileReason);
        }

        if (item.Kind != Typo3ItemKind.Page)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability, ElementReason);
        }

        // The version this wholeness names must be one the workspace serves.
        if (item.Coordinate(language.Id) is not { } entry)
        {
            return Refuse(MutationOutcome.RejectionKind.Applicability,
                $"This page has no {language.Title} version in TYPO3, so there is nothing to publish in {language.Title}.");
        }

        string[]? expect = null;
        if (request.ExpectedRevision is { } revision)
        {
            var seen = RevisionTokens.Read(revision.Value);
            // A revision token fences only the exact record and language it was read from. A token
            // that does not parse, or names another table, uid or language, answers Conflict
            // without sending anything to TYPO3.
            if (seen is null || seen.Table != item.Address.Table || seen.Uid != item.Address.Uid || seen.Language != language.Id)
            {
                return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
            }

            // The token is passed on unchanged for TYPO3 to compare. Leaving expect null sends an
            // unfenced publish and adds UnfencedWarning to a successful receipt.
            expect = [revision.Value];
        }

        // TYPO3 says whether the user may publish this page, and a publish TYPO3 would bounce by rule
        // says so here first, while nothing was sent.
        if (entry.Access is { Publish: false })
        {
            return Refuse(MutationOutcome.RejectionKind.Authorization,
                "TYPO3's workspace publish rule does not let your backend user publish here (in this workspace only its owners publish, or your user lacks the right to edit the live site).");
        }

        // The reference reported back is unversioned and carries the TYPO3 record address as its
        // native id. The receipt then names the page as it now is, not a revision.
        var exact = reference.WithVersion(VersionSelector.Unversioned).WithNativeId(item.Address.ToString());
        var body = new Protocol.Requests.PublishRequest(
            item.Address.Table, item.Address.Uid, language.Id, request.IncludeDescendants, expect);
        var sent = await _writes.PublishAsync(item.Address, body, _reader.User, cancellationToken).ConfigureAwait(false);

        switch (sent)
        {
            // This case must stay above the general Answered case. Otherwise an answer flagged as
            // having no receipt would be read as a full receipt with empty lists.
            case MutationSendResult<Protocol.Answers.PublishAnswer>.Answered { Answer.ReceiptIsUnavailable: true }:
                // A 2.0 connector answered Done with no receipt behind it and TYPO3 will not reissue it:
                // the publish is made, and no graph can be reported (typo3.md CAP/015 §B4,§41).
                return CommittedWithoutReceipt(exact, item, "TYPO3 confirms this publish was made, but no longer holds its receipt.");
            // Committed means the publish went through but its answer was lost. It still reports
            // success, with the reason the answer gave.
            case MutationSendResult<Protocol.Answers.PublishAnswer>.Committed lost:
                return CommittedWithoutReceipt(exact, item, lost.Reason);
            case MutationSendResult<Protocol.Answers.PublishAnswer>.Answered { } done:
                return await PublishedAsync(exact, item, done.Answer, done.Recovered, unfenced: expect is null)
                    .ConfigureAwait(false);
            // On a "Changed" refusal the cached page is dropped, so the next read shows the
            // revision TYPO3 now holds and not the stale one the editor was fenced against. The
            // outcome itself is shaped by Typo3PublishAnswers like any other refusal.
            case MutationSendResult<Protocol.Answers.PublishAnswer>.Refused { Refusal: { } refusal }
                when refusal.Is("Changed"):
                _reads.Forget([item.Id]);
                return Typo3PublishAnswers.Of(sent, exact);
            case var other:
                return Typo3PublishAnswers.Of(other, exact);
        }
    }

    /// <summary>
    /// Reports the acting revision of the page itself and of every other page TYPO3 published with it,
    /// the level the store keeps revisions at.
    /// </summary>
    private async Task<MutationOutcome> PublishedAsync(
        ContentRef exact, Typo3Item item, Protocol.Answers.PublishAnswer answer, bool recovered, bool unfenced)
    {
        // Every page TYPO3 published is a page of this store and must be reported, whether or not the
        // fence names it the way the editor saw it; a page TYPO3 hands several published records for is
        // reported once. A record whose location this schema does not answer is not in it.
        var went = (answer.Published ?? [])
            .Where(record => record.Version != "deleted")
            .Select(record => (Address: RecordAddress.Of(record.Table, record.Uid), record.Language))
            .Concat((answer.Carried ?? []).Select(record => (Address: RecordAddress.Of(record.Table, record.Uid), record.Language)))
            .Where(entry => _reads.Schema.Table(entry.Address.Table) is not null)
            .Distinct()
            .ToList();

        // Bind the identity of every place the publish touched, so every browse this store serves next
        // names each with the one identity it already is: a publish moves content and carried images
        // across pages, and each of them changes identity here exactly as a move does.
        IReadOnlyDictionary<RecordAddress, Guid> bound;
        // Binding runs with CancellationToken.None because the publish is already committed. A
        // caller cancelling now must not leave the identities of moved or carried records unbound.
        try
        {
            bound = await _reads.Identities
                .BindAsync(went.Select(entry => entry.Address).Distinct().ToArray(), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // The publish itself is made; naming identities is Ixrovik's bookkeeping, and a failure
            // there must not report a published site as refused.
            bound = new Dictionary<RecordAddress, Guid>();
        }

        // What TYPO3 published is freshly current, so every revision and record it names, every identity
        // just bound, and the page itself re-read rather than answer from the records before this publish.
        var touched = (answer.Revisions ?? [])
            .Select(revision => RecordAddress.Of(revision.Table, revision.Uid))
            .Concat((answer.Published ?? []).Select(record => RecordAddress.Of(record.Table, record.Uid)))
            .Select(_reads.IdOf);
        // The cache is cleared for every record TYPO3 named, every identity just bound and the
        // page itself, each once. Without this, a browse right after the publish could show the
        // pre-publish state of a page TYPO3 had just changed. If binding failed, bound is empty
        // and only the named records and the page are cleared.
        _reads.Forget([.. touched.Concat(bound.Values).Append(item.Id).Distinct()]);

        var changed = new List<ContentRef> { exact };
        foreach (var (address, language) in went)
        {
            // The page in the edited locale is already first in changed as exact, so it is skipped
            // here. The same page in another language, or any other page, is added. An address
            // that failed to bind is left out rather than reported under a guessed identity.
            if (bound.TryGetValue(address, out var id) && (id != item.Id || _reads.LocaleOf(language) != exact.Locale))
            {
                var place = new ContentRef(_reads.StoreId, id, _reads.LocaleOf(language), VersionSelector.Unversioned)
                    .WithNativeId(address.ToString());
                // The Distinct on went keys on address and language, but two addresses can bind to
                // the same identity and locale. Checking Contains keeps each place in the receipt
                // once.
                if (!changed.Contains(place))
                {
                    changed.Add(place);
                }
            }
        }

        foreach (var place in changed)
        {
            // Report receives null when no feed is attached, and Notice is then never called. A
            // publish without a change feed still succeeds.
            Integrations.Kit.ContentChangeFeed.Report(_changes, _changes?.Notice(place, ContentChangeKind.Published));
        }

        var notes = new List<string>();
        // Recovered means the answer was lost and TYPO3 confirmed the publish on asking again. The
        // editor is told so, since the receipt was rebuilt rather than received.
        if (recovered)
        {
            notes.Add("TYPO3's answer to this publish was lost on the way; Ixrovik asked TYPO3 and it confirmed the publish.");
        }

        if (unfenced)
        {
            notes.Add(UnfencedWarning);
        }

        // Each place a publish went out with the language of the edit but outside its page is named
        // once, and everything beyond the page changed is visible, never hidden (CAP/015 §41): TYPO3's
        // move macro goes live across two pages, a deleted subpage disappears from the live site, and
        // carried content publishes to a place the read already names as its own page.
        var carriedLanguages = (answer.Carried ?? [])
            .Select(record => record.Language).Distinct()
            .Select(LanguageTitle).ToArray();
        // Carried languages are named by title, each once. An id the schema does not list is shown
        // as its number, for example "TYPO3 also published what it keeps in step in German, 3."
        if (carriedLanguages.Length > 0)
        {
            notes.Add($"TYPO3 also published what it keeps in step in {string.Join(", ", carriedLanguages)}.");
        }

        // Only deleted records of the pages table count as removed subpages. Their uids are
        // written in invariant culture, for example "TYPO3 removed the deleted subpages 12, 40
        // from the live site."
        var removed = (answer.Published ?? [])
            .Where(record => record is { Table: "pages", Version: "deleted" })
            .Select(record => record.Uid).Distinct().ToArray();
        if (removed.Length > 0)
        {
            notes.Add((removed.Length == 1 ? "TYPO3 removed the deleted subpage " : "TYPO3 removed the deleted subpages ")
                + string.Join(", ", removed.Select(uid => uid.ToString(global::System.Globalization.CultureInfo.InvariantCulture)))
                + " from the live site.");
        }

        // Undo is always Unavailable, because taking a publish back means editing and publishing
        // again.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Publish, changed, new UndoAvailability.Unavailable(NoReplayReason),
            isConfirmed: true, warnings: notes));
    }

    /// <summary>
    /// Names a publish TYPO3 has made whose receipt naming what changed is gone (CAP/015 §9,§41), and
    /// Ixrovik does not pretend to know which other places went live.
    /// </summary>
    private MutationOutcome CommittedWithoutReceipt(ContentRef exact, Typo3Item item, string reason)
    {
        // With no receipt, only the page itself is forgotten and reported. Other places TYPO3 may
        // have published stay cached until reloaded, which the note asks the editor to do.
        _reads.Forget([item.Id]);
        Integrations.Kit.ContentChangeFeed.Report(_changes, _changes?.Notice(exact, ContentChangeKind.Published));
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Publish, exact, new UndoAvailability.Unavailable(NoReplayReason),
            isConfirmed: true,
            warnings: [reason, "What else this publish made public is not known: reload the page."]));
    }

    /// <summary>The title of a TYPO3 language, for naming one in a note.</summary>
    private string LanguageTitle(int language) =>
        _reads.Schema.Languages.FirstOrDefault(candidate => candidate.Id == language)?.Title
        ?? language.ToString(global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The language a served page version names, or none when the page is not one of this site's.</summary>
    private Typo3Language? Served(ContentRef reference)
    {
        // The pages root has no language version of its own to publish, so it is treated like a
        // reference this store does not serve.
        if (!ContentRefGate.Serves(_reads.StoreId, reference) || reference.ItemId == _reads.PagesRoot)
        {
            return null;
        }

        return _reads.Schema.LanguageOf(reference.Locale);
    }

    /// <summary>Refuses a publish, saying nothing was published.</summary>
    private static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message) =>
        Typo3WriteAnswers.Refuse(kind, $"{message} Nothing was published.");

    /// <summary>TYPO3 keeps no unpublish: a page is taken back by editing it and publishing what comes of that.</summary>
    public Task<MutationOutcome> UnpublishAsync(ContentPublishRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Integrations.Kit.PublishRequestChecks.Unsupported(UnpublishUnsupportedReason);
    }

    /// <summary>TYPO3 keeps no archive state: a page is hidden or deleted, and either is published like any change.</summary>
    public Task<MutationOutcome> ArchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Integrations.Kit.PublishRequestChecks.Unsupported(ArchiveUnsupportedReason);
    }

    /// <summary>TYPO3 keeps no archive state, so there is nothing to take off it.</summary>
    public Task<MutationOutcome> UnarchiveAsync(ContentRef item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Integrations.Kit.PublishRequestChecks.Unsupported(ArchiveUnsupportedReason);
    }

    /// <summary>TYPO3 keeps no restriction fields apart from a page's dates, and Ixrovik has none of its own to keep.</summary>
    public Task<MutationOutcome> SetPublishingRestrictionsAsync(
        ContentPublishingRestrictionsChange request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The names in request.Changed are echoed back so the refusal states what was asked.
        return Integrations.Kit.PublishRequestChecks.Unsupported(
            RestrictionsUnsupportedReason + $" (Named: {request.Changed}.)");
    }

    /// <summary>TYPO3 keeps no booking of dated publications (Migration-Guide-12.3/Feature-104332), and Ixrovik books none.</summary>
    public Task<MutationOutcome> SchedulePublicationAsync(
        ContentPublicationScheduleRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Integrations.Kit.PublishRequestChecks.Unsupported(ScheduleUnsupportedReason);
    }

    /// <summary>TYPO3 books no publications for later, so no page has any to report.</summary>
    public Task<ContentPublicationSchedules> PublicationSchedulesOfAsync(
        ContentRef item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Schedules answer Refused and not an empty list, so a caller does not take "none booked"
        // for a supported feature.
        return Task.FromResult(ContentPublicationSchedules.Refused(ScheduleUnsupportedReason));
    }

    /// <summary>TYPO3 books no publications for later, so there is none to cancel.</summary>
    public Task<MutationOutcome> CancelPublicationScheduleAsync(
        ContentRef item, string scheduleKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Integrations.Kit.PublishRequestChecks.Unsupported(ScheduleUnsupportedReason);
    }
}
