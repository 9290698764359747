using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Extensions.Revisions;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Changes;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

// Ixrovik's version-history and restore extension over Umbraco's own document versions: the
// versions are listed, read and restored under the opener's own sign-in.
internal sealed class UmbracoVersionHistory : IVersionHistoryExtension, IContentExtension
{
    public const string RollbackPermission = "Umb.Document.Rollback";
    // How many pages of the version listing are walked to find a restored version's date; past
    // them the date is dropped.
    internal const int ListedDatePages = 10;

    private const string NothingRestored = "Nothing was restored.";
    private const string PackageMissing = "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.";
    private readonly UmbracoStoreReads _reads;
    private readonly UmbracoReader _reader;
    private readonly UmbracoWriterRights _writers;
    private readonly ItemWriteLanes<Guid> _lanes;
    private readonly UmbracoLanguage _defaultLanguage;
    private readonly bool? _sharedValuesFromAnyLanguage;
    private readonly ContentChangeFeed? _changes;

    public UmbracoVersionHistory(
        UmbracoStoreReads reads,
        UmbracoReader reader,
        UmbracoWriterRights writers,
        ItemWriteLanes<Guid> lanes,
        ContentChangeFeed? changes,
        IReadOnlyList<UmbracoLanguage> languages,
        bool? sharedValuesFromAnyLanguage)
    {
        _changes = changes;
        _sharedValuesFromAnyLanguage = sharedValuesFromAnyLanguage;
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writers = writers ?? throw new ArgumentNullException(nameof(writers));
        _lanes = lanes ?? throw new ArgumentNullException(nameof(lanes));
        // Exactly one language must be the default: none or several throw here.
        _defaultLanguage = (languages ?? throw new ArgumentNullException(nameof(languages)))
            .Single(l => l.IsDefault);
    }

    // One page of the document's version records, with the editors' names and the current
    // draft/published marks.
    public async Task<VersionHistoryPage> ListAsync(ContentRef item, ActingSubject person, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(person);
        VersionHistoryPage.CheckPage(page, pageSize);
        var reader = _reader.For(person);
        if (reader is null) return new VersionHistoryPage(NotRead());
        try
        {
            var (document, failure) = await PageAsync(reader, item, cancellationToken).ConfigureAwait(false);
            if (failure is not null) return new VersionHistoryPage(failure);
            // The offset is page times pageSize, e.g. page 2 of 20 starts at version 40.
            var listed = await reader.Gateways.Management
                .GetDocumentVersionsAsync(document!.Id, CultureOf(document, item.Locale), page * pageSize, pageSize, cancellationToken).ConfigureAwait(false);
            // The editors' names are one read per page of versions: missing it shows the
            // versions without names rather than no listing at all.
            var names = await NamesAsync(reader.Gateways.Management, listed.Items, cancellationToken).ConfigureAwait(false);
            var kept = DraftKept(document, CultureOf(document, item.Locale));
            return new VersionHistoryPage(
                listed.Items.Select(version =>
                    {
                        var editor = version.User is { } by && names.TryGetValue(by.Id, out var name) ? name : null;
                        // Whether a draft is kept is only told for the current draft version.
                        return new VersionHistoryEntry(
                            version.Id.ToString("D"),
                            version.VersionDate,
                            editor,
                            version.IsCurrentDraftVersion,
                            version.IsCurrentPublishedVersion,
                            version.IsCurrentDraftVersion ? kept : null);
                    }).ToArray(),
                listed.Total,
                page,
                pageSize);
        }
        catch (UmbracoRefusedException refused)
        {
            return new VersionHistoryPage(RefusalOf(refused));
        }
    }

    // One historical version's name and stored values, for a read-only compare against the
    // current form. The version must belong to the item's own document, else there is no such
    // version here.
    public async Task<VersionHistoryValues> ReadAsync(ContentRef item, string versionId, ActingSubject person, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(person);
        if (string.IsNullOrWhiteSpace(versionId)) throw new ArgumentException("Name a version.", nameof(versionId));
        var reader = _reader.For(person);
        if (reader is null) return new VersionHistoryValues(versionId, NotRead());
        // A malformed id reads as no such version rather than as a bad argument.
        if (!Guid.TryParseExact(versionId, "D", out var version)) return new VersionHistoryValues(versionId, NoSuchVersion());
        try
        {
            var (document, failure) = await PageAsync(reader, item, cancellationToken).ConfigureAwait(false);
            if (failure is not null) return new VersionHistoryValues(versionId, failure);
            var fetched = await reader.Gateways.Management.GetDocumentVersionAsync(version, cancellationToken).ConfigureAwait(false);
            // A version of another document is answered as not found, so its values are never
            // shown under this item.
            if (fetched.Document?.Id != document!.Id) return new VersionHistoryValues(versionId, NoSuchVersion());
            // The values' property set is the version's OWN type's fields: the decoder must know
            // that type's fields even when it is not the current type.
            await _reads.Types.EnsureAsync(new BackendTypeId<Guid>(fetched.DocumentType.Id), [], true, cancellationToken).ConfigureAwait(false);
            var culture = CultureOf(document, item.Locale);
            var name = fetched.Variants.FirstOrDefault(v => string.Equals(v.Culture, culture, StringComparison.OrdinalIgnoreCase) && v.Segment is null)?.Name;
            return new VersionHistoryValues(versionId, name, FieldsOf(fetched, item.Locale));
        }
        catch (UmbracoRefusedException refused)
        {
            // A version the server no longer finds is reported as no such version, not as a
            // missing page.
            return new VersionHistoryValues(versionId, refused.Kind == UmbracoRefusalKind.NotFound ? NoSuchVersion() : RefusalOf(refused));
        }
    }

    // Restores a version onto the page's draft for the item's culture, after checking the
    // writer's rights, the expected revision and the shared values.
    public async Task<VersionRestoreResult> RestoreAsync(ContentRef item, string versionId, RevisionToken expectedRevision, ActingSubject person, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(person);
        ArgumentNullException.ThrowIfNull(expectedRevision);
        if (string.IsNullOrWhiteSpace(versionId)) throw new ArgumentException("Name a version.", nameof(versionId));
        var stated = new RestoreStatement();
        var outcome = await RestoreOutcomeAsync(item, versionId, expectedRevision, person, stated, cancellationToken).ConfigureAwait(false);
        // Changes and the name change are reported only together: when the fields' texts could not
        // be stated faithfully, the name change is withheld too, so a partial picture is never
        // shown as the whole.
        return outcome is MutationOutcome.Succeeded ok
            ? new VersionRestoreResult(ok, stated.Changes, stated.Changes is not null ? stated.NameChange : null, stated.SavedAt, stated.DraftKept)
            : new VersionRestoreResult(outcome);
    }

    private async Task<MutationOutcome> RestoreOutcomeAsync(ContentRef item, string versionId, RevisionToken expectedRevision, ActingSubject person, RestoreStatement stated, CancellationToken cancellationToken)
    {
        var reader = _reader.For(person);
        if (reader is null) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, $"{NotRead().Message} {NothingRestored}");
        if (Applicability(item) is { } inapplicable) return inapplicable;
        if (!_reads.PackagePresent) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, PackageMissing);
        if (!Guid.TryParseExact(versionId, "D", out var version)) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This is not a version of this page. Nothing was restored.");
        // The token must be readable and must name this same item; a token issued for another item
        // is treated like an unreadable one, not as stale.
        if (!UmbracoRevisionTokens.TryRead(expectedRevision, out var owner, out var revision) || owner != item.ItemId)
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Unreadable);
        UmbracoItem current;
        string? culture;
        try
        {
            var user = await _writers.OfAsync(reader, cancellationToken).ConfigureAwait(false);
            if (!UmbracoWriterRights.May(user, RollbackPermission) || !UmbracoWriterRights.MayUpdate(user))
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                    $"Your Umbraco account may not restore versions (its user groups do not grant {RollbackPermission} and Umb.Document.Update). {NothingRestored}");
            // The snapshot held at the token's revision is preferred; only when none is held is
            // the page read fresh, and that fresh read may then be at another revision and fail
            // the check below.
            var snapshot = _reads.Snapshots.At(reader.Key, item.ItemId, revision) ?? await _reads.ReadFreshAsync(reader, item.ItemId, cancellationToken).ConfigureAwait(false);
            if (snapshot is null || snapshot.Kind != UmbracoItemKind.Document) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This is not a page of this Umbraco site (or it no longer exists). Nothing was restored.");
            if (snapshot.Decision == UmbracoReadDecision.Refused || snapshot.Snapshot is null) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, "Your Umbraco account may not read this page. Nothing was restored.");
            if (snapshot.IsTrashed) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This page is in Umbraco's recycle bin. Nothing was restored.");
            // A snapshot without a revision cannot be fenced, which is the read-only mount case,
            // so it answers with the package message.
            if (snapshot.Snapshot.Revision is not { } heldRevision) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, PackageMissing);
            // A held revision different from the token's means the page changed since the editor
            // loaded it; the conflict carries a fresh token for the held revision so the editor
            // can retry against it.
            if (heldRevision != revision) return new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(snapshot.Id, heldRevision), ContentRevisionConflictKind.Changed);
            await _reads.Types.EnsureAsync(new BackendTypeId<Guid>(snapshot.TypeId), [], true, cancellationToken).ConfigureAwait(false);
            culture = CultureOf(snapshot, item.Locale);
            // The restore changes only this culture's content: a writer without it is refused.
            if (culture is not null && !user.MayWriteLocale(culture))
                return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                    $"Your Umbraco account may not restore {culture} (its user groups do not allow that language). {NothingRestored}");
            // One fetched version answers every preflight below.
            var versionValues = await reader.Gateways.Management.GetDocumentVersionAsync(version, cancellationToken).ConfigureAwait(false);
            if (versionValues.Document?.Id != snapshot.Id) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This is not a version of this page. Nothing was restored.");
            // Checked before any state is built, so a refused shared change never reaches the
            // journal.
            if (SharedRefusal(user, snapshot, versionValues, item.Locale) is { } shared) return shared;
            current = snapshot;
            State(stated, current, versionValues, item.Locale, culture);
            stated.DraftKept = DraftKept(current, culture);
            stated.SavedAt = await ListedDateAsync(reader, current.Id, culture, version, cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // Preflight, still before any send.
            return refused.Kind == UmbracoRefusalKind.NotFound
                ? UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This is not a version of this page. Nothing was restored.")
                : UmbracoWriteAnswers.BeforeWrite(refused, NothingRestored, "page");
        }

        // The reported cell is the unversioned coordinate of the page in the item's locale, not
        // the restored version.
        var cell = new ContentRef(_reads.StoreId, current.Id, item.Locale, VersionSelector.Unversioned)
            .WithNativeId(UmbracoStoreIds.NativeIdOf(current.Id));
        // Writes are serialised per item.
        using var lane = await _lanes.EnterAsync(current.Id, cancellationToken).ConfigureAwait(false);
        // A barred lane stays barred for this item until the mount is reconnected; no request is
        // sent.
        if (lane.IsBarred) return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. Nothing more is written to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
        UmbracoWriteAck ack;
        try
        {
            // The journal records the expected revision, the held hash and the deltas before the
            // rollback is sent; the fence carries the same revision, so the rollback applies only
            // while the page is still at the revision that was checked.
            ack = await _reads.Journal.WriteAsync("document", current.Id, revision, HashAt(current, revision),
                stated.Deltas!, () => reader.Gateways.Management.RollbackDocumentVersionAsync(version, culture, new UmbracoFence(current.Id, revision), cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException refused)
        {
            // Once sent, a refusal may leave the outcome unknown; the answer is worked out with
            // the lanes and a probe at the expected revision, and can bar this item's lane for
            // later writes.
            return UmbracoWriteAnswers.AfterSend(refused, _reads, _lanes, cell, current.Id, ContentOperation.Rollback, UmbracoWriteAnswers.Probe(current.Id, revision), current.Id, NothingRestored, null, "page");
        }

        // The held reads of the page are dropped after the write, so the next read fetches the
        // restored content instead of the pre-restore snapshot.
        _reads.Forget(current.Id);
        ContentChangeFeed.Report(_changes, _changes?.Notice(cell, ContentChangeKind.Mutated));
        var resultRevision = ack.RevisionOf(current.Id);
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Rollback,
            cell,
            new UndoAvailability.Unavailable("A restored version is undone by restoring another version."),
            resultRevision is { } r ? UmbracoRevisionTokens.Issue(current.Id, r) : null,
            null,
            true,
            resultRevision is null ? ["Umbraco confirmed the restore without naming the page's new revision."] : null));
    }

    // The work item must be a document of this mount (a block keeps no versions of its own:
    // the page holding it does).
    private async Task<(UmbracoItem? Document, VersionHistoryRefusal? Failure)> PageAsync(UmbracoReader reader, ContentRef item, CancellationToken cancellationToken)
    {
        if (!StringComparer.Ordinal.Equals(item.StoreId, _reads.StoreId) || UmbracoStoreIds.IsRoot(item.ItemId))
            return (null, NotFound("This is not a page of this Umbraco site."));
        // A block is an item under a page, so it is turned away before any page read.
        if (_reads.Blocks.DocumentOf(item.ItemId) is not null)
            return (null, NotFound("A block keeps no versions of its own: its page's versions hold it."));
        var document = await _reads.ItemAsync(reader, item.ItemId, cancellationToken).ConfigureAwait(false);
        if (document is null || document.Kind != UmbracoItemKind.Document)
            return (null, NotFound("This is not a page of this Umbraco site (or it no longer exists)."));
        if (document.Decision == UmbracoReadDecision.Refused)
            return (null, new VersionHistoryRefusal(VersionHistoryRefusalReason.Refused, "Your Umbraco account may not read this page."));
        await _reads.Types.EnsureAsync(new BackendTypeId<Guid>(document.TypeId), [], false, cancellationToken).ConfigureAwait(false);
        var culture = CultureOf(document, item.Locale);
        // A locale that is not a language of the site is refused, but only when the document
        // varies by culture.
        if (culture is not null && !_reads.Locales.Contains(culture, StringComparer.OrdinalIgnoreCase))
            return (null, NotFound($"{item.Locale} is not a language of this Umbraco site."));
        return (document, null);
    }

    // Only a page of this mount can be restored: other coordinates are refused up front.
    private MutationOutcome.Rejected? Applicability(ContentRef item)
    {
        if (!StringComparer.Ordinal.Equals(item.StoreId, _reads.StoreId))
            return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This coordinate does not belong to this Umbraco mount. Nothing was restored.");
        if (UmbracoStoreIds.IsRoot(item.ItemId))
            return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "A root container of the Umbraco tree keeps no versions. Nothing was restored.");
        if (_reads.Blocks.DocumentOf(item.ItemId) is not null)
            return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "A block keeps no versions of its own: restore a version of the page that holds it. Nothing was restored.");
        return null;
    }

    // The culture the item's locale names, or null for a document that does not vary by culture,
    // an invariant locale or the "*" locale.
    private string? CultureOf(UmbracoItem document, string locale)
        => (_reads.Types.Find(document.TypeId)?.VariesByCulture ?? !document.IsInvariant)
            && !ContentLocales.IsInvariant(locale) && !string.Equals(locale, "*", StringComparison.Ordinal)
                ? locale
                : null;

    // The version's stored values as fields of the version's OWN type, which may differ from the
    // live document's type.
    private IEnumerable<VersionHistoryField> FieldsOf(UmbracoDocumentVersionValues version, string locale)
    {
        if (_reads.Types.Find(version.DocumentType.Id) is not { } type) yield break;
        foreach (var property in type.Properties)
        {
            yield return new VersionHistoryField(property.Id.ToString("D"), property.Name, TextOf(property, StoredOf(version.Values, property, locale)), !property.VariesByCulture);
        }
    }

    // A culture-varying property carries the locale's value; the invariant slice holds the
    // shared one. Segment values have no home in the item.
    private static JsonElement? StoredOf(IReadOnlyList<UmbracoValue> values, UmbracoPropertyInfo property, string locale)
    {
        // A shared property is looked up under a null culture, whatever the locale.
        var culture = property.VariesByCulture ? locale : null;
        return values.FirstOrDefault(v => string.Equals(v.Alias, property.Alias, StringComparison.OrdinalIgnoreCase)
            && string.Equals(v.Culture, culture, StringComparison.OrdinalIgnoreCase) && v.Segment is null)?.Value;
    }

    // The restore's preflight statement: the changed fields' texts (null when a difference has no
    // text of its own), the name change in the restored culture, and the plain-text deltas
    // (null when any difference is not plain text).
    private void State(RestoreStatement stated, UmbracoItem current, UmbracoDocumentVersionValues version, string locale, string? culture)
    {
        // A version of another document type, or a page without a held snapshot, leaves every
        // statement null, so the restore is reported without changes and without deltas.
        if (current.Snapshot is not { } snapshot || version.DocumentType.Id != current.TypeId) return;
        if (_reads.Types.Find(current.TypeId) is not { } type) return;
        var changes = new List<VersionRestoreChange>();
        var deltas = new List<LocalWriteDelta>();
        var allPlain = true;
        var allFaithful = true;
        foreach (var property in type.Properties)
        {
            var before = StoredOf(snapshot.Values, property, locale);
            var after = StoredOf(version.Values, property, locale);
            if (SameStored(before, after)) continue;
            var beforeText = TextOf(property, before);
            var afterText = TextOf(property, after);
            // Different stored JSON that renders to the same text cannot be shown as a change, so
            // the whole change list is withheld rather than listing only some differences.
            if (string.Equals(beforeText, afterText, StringComparison.Ordinal)) allFaithful = false;
            else changes.Add(new VersionRestoreChange(property.Id.ToString("D"), property.Name, beforeText, afterText));
            // A delta names the variant's culture (empty on a shared property) and the alias.
            if (!PlainText(before, out var beforePlain) || !PlainText(after, out var afterPlain)) allPlain = false;
            else if (!string.Equals(beforePlain, afterPlain, StringComparison.Ordinal))
                deltas.Add(new LocalWriteDelta(property.VariesByCulture ? locale : string.Empty, property.Alias, beforePlain, afterPlain));
        }
        var beforeName = NameIn(current.Variants.Select(v => (v.Culture, (string?)null, v.Name)), culture);
        var afterName = NameIn(version.Variants.Select(v => (v.Culture, v.Segment, v.Name)), culture);
        stated.Changes = allFaithful ? changes : null;
        stated.NameChange = string.Equals(beforeName, afterName, StringComparison.Ordinal) ? null : new VersionRestoreNameChange(beforeName, afterName);
        stated.Deltas = allPlain ? deltas : null;
    }

    private static string? NameIn(IEnumerable<(string Culture, string? Segment, string? Name)> variants, string? culture)
    {
        var name = variants.FirstOrDefault(v => string.Equals(v.Culture, culture, StringComparison.OrdinalIgnoreCase) && v.Segment is null).Name;
        return name is { Length: > 0 } ? name : null;
    }

    // If the writer may not change shared values from this language, the restore is refused
    // whole when it would change any shared value; shared values the version already holds are
    // no withheld edit.
    private MutationOutcome.Rejected? SharedRefusal(UmbracoCurrentUser user, UmbracoItem page, UmbracoDocumentVersionValues version, string locale)
    {
        var reason = UmbracoSharedFields.ReasonFor(user, locale, _defaultLanguage, _sharedValuesFromAnyLanguage);
        if (reason is null) return null;
        // Shared values of another type's version cannot be matched field by field, so when the
        // writer may not change shared values, such a restore is refused whole.
        if (version.DocumentType.Id != page.TypeId || _reads.Types.Find(page.TypeId) is not { } type || page.Snapshot is not { } snapshot)
            return UmbracoWriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization, $"{reason} This version is of another document type than the page, so its shared values cannot be compared with the draft's. Nothing was restored.");
        var differing = type.Properties.Where(property => !property.VariesByCulture
            && !SameStored(StoredOf(snapshot.Values, property, locale), StoredOf(version.Values, property, locale))).ToList();
        return differing.Count is 0 ? null
            : new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization,
                $"{reason} This version holds other values in {string.Join(", ", differing.Select(p => $"'{p.Name}'"))}, so restoring it would change them. {NothingRestored}",
                differing.Select(property => new FieldRejection(property.Alias, reason)));
    }

    // The listing's date for the named version, walking the listing in pages of 100 up to
    // ListedDatePages. Null when it is not found or on any refusal of the walk.
    private static async Task<DateTimeOffset?> ListedDateAsync(UmbracoReader reader, Guid document, string? culture, Guid version, CancellationToken cancellationToken)
    {
        try
        {
            for (var page = 0; page < ListedDatePages; page++)
            {
                var listed = await reader.Gateways.Management.GetDocumentVersionsAsync(document, culture, page * 100, 100, cancellationToken).ConfigureAwait(false);
                if (listed.Items.FirstOrDefault(entry => entry.Id == version) is { } found) return found.VersionDate;
                // Stops at a short page or once the walked count reaches the total, e.g. a total
                // of 250 stops after the third page (offsets 0, 100 and 200).
                if (listed.Items.Count < 100 || (page + 1) * 100L >= listed.Total) return null;
            }
        }
        catch (UmbracoRefusedException) { /* the date is this read's to lose */ }
        return null;
    }

    // Two stored values name the same content: both empty, or deep-equal JSON.
    private static bool SameStored(JsonElement? before, JsonElement? after)
    {
        var emptyBefore = IsEmpty(before);
        var emptyAfter = IsEmpty(after);
        // An absent value, a JSON null and an empty string count as the same, so clearing a field
        // that was already blank is no change.
        if (emptyBefore || emptyAfter) return emptyBefore && emptyAfter;
        return JsonElement.DeepEquals(before!.Value, after!.Value);
    }

    private static bool IsEmpty(JsonElement? value) => value is not { } v || v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || v.ValueKind == JsonValueKind.String && v.GetString()!.Length == 0;

    // A value whose text is its whole meaning: absent, null, or a string. Anything else is not
    // plain text.
    private static bool PlainText(JsonElement? value, out string? text)
    {
        text = null;
        if (value is not { } v || v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        if (v.ValueKind != JsonValueKind.String) return false;
        text = UmbracoObservedValues.Text(v);
        return true;
    }

    // Whether the restored culture's variant keeps a draft. For a culture other than the default
    // one, when the type has shared properties, the default culture's variant answers.
    private System.Nullable<bool> DraftKept(UmbracoItem page, string? culture)
    {
        var kept = DraftKeptOf(page.Variants.FirstOrDefault(v => string.Equals(v.Culture, culture, StringComparison.OrdinalIgnoreCase))?.State);
        // Only a true answer needs a second look: false or unknown answers from the culture's own
        // variant stand.
        if (kept != true || culture is null || string.Equals(culture, _defaultLanguage.IsoCode, StringComparison.OrdinalIgnoreCase)) return kept;
        if (_reads.Types.Find(page.TypeId) is not { } type) return null;
        // Without shared properties, the default culture's variant has no bearing on this
        // culture's draft.
        if (!type.Properties.Any(p => !p.VariesByCulture)) return kept;
        return DraftKeptOf(page.Variants.FirstOrDefault(v => string.Equals(v.Culture, _defaultLanguage.IsoCode, StringComparison.OrdinalIgnoreCase))?.State);
    }

    // The management API's variant state as the draft-kept answer.
    internal static System.Nullable<bool> DraftKeptOf(string? state) => state switch
    {
        "Published" => true,
        "Draft" or "PublishedPendingChanges" => false,
        _ => null
    };

    // A field's stored value as text: a composition by its block count, other fields through
    // their codec, else the stored string or raw JSON.
    private string? TextOf(UmbracoPropertyInfo property, JsonElement? stored)
    {
        if (stored is not { } value || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.String && value.GetString()!.Length == 0) return null;
        var shape = _reads.Types.ShapeOf(property);
        if (shape?.Role == UmbracoFieldRole.Composition)
        {
            // A composition value that does not have the expected contentData array is shown as
            // its raw JSON.
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("contentData", out var blocks) || blocks.ValueKind != JsonValueKind.Array) return value.GetRawText();
            // For example, three entries in contentData read as "3 blocks", and one reads as "1
            // block".
            return blocks.GetArrayLength() == 1 ? "1 block" : blocks.GetArrayLength() + " blocks";
        }
        if (shape is { Role: not UmbracoFieldRole.ReadOnly })
        {
            var read = UmbracoValueCodec.Read(shape, value, _reads.StoreId);
            // An uncovered codec read falls through to the stored string or raw JSON.
            if (read.IsCovered) return read.Canonical;
        }
        return value.ValueKind is JsonValueKind.String ? value.GetString() : value.GetRawText();
    }

    // The editors' names for a page of versions: a failure to read them loses the names only.
    private static async Task<IReadOnlyDictionary<Guid, string>> NamesAsync(UmbracoManagementGateway management, IReadOnlyList<UmbracoDocumentVersion> versions, CancellationToken cancellationToken)
    {
        // Versions without a user are skipped, and duplicate ids are asked for only once.
        var ids = versions.Select(v => v.User?.Id).OfType<Guid>().Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<Guid, string>();
        try
        {
            return (await management.GetUserItemsAsync(ids, cancellationToken).ConfigureAwait(false))
                .Where(u => !string.IsNullOrWhiteSpace(u.Name))
                .GroupBy(u => u.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);
        }
        catch (UmbracoRefusedException) { return new Dictionary<Guid, string>(); }
    }

    // The held content hash when the held snapshot is at the expected revision; null otherwise.
    private static string? HashAt(UmbracoItem page, long revision) =>
        page.Snapshot is { } snapshot && snapshot.Revision == revision ? page.Snapshot.ContentHash : null;

    private static VersionHistoryRefusal NotRead() => new(VersionHistoryRefusalReason.Refused,
        "This Umbraco view reads for another person: Umbraco's versions are read with your own access.");
    private static VersionHistoryRefusal NoSuchVersion() => NotFound("This page has no such version in Umbraco.");
    private static VersionHistoryRefusal NotFound(string message) => new(VersionHistoryRefusalReason.NotFound, message);
    private static VersionHistoryRefusal RefusalOf(UmbracoRefusedException refused) => refused.Kind switch
    {
        UmbracoRefusalKind.NotFound => NotFound("This page no longer exists in Umbraco."),
        UmbracoRefusalKind.Forbidden => new VersionHistoryRefusal(VersionHistoryRefusalReason.Refused, "Your Umbraco account may not read this page's versions."),
        UmbracoRefusalKind.LinkMissing => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "There is no linked Umbraco account to read with: sign in to Umbraco to see this page's versions."),
        UmbracoRefusalKind.LinkBroken => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "Your Umbraco sign-in has expired or was revoked: sign in to Umbraco again."),
        UmbracoRefusalKind.CredentialRejected => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "Umbraco rejected the mount's API credential: reconnect the Umbraco mount."),
        _ => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unavailable, $"Umbraco could not answer this page's versions now ({refused.Refusal.Reason}). Try again in a moment.")
    };

    // What a restore's preflight states about the restore, for its result.
    private sealed class RestoreStatement
    {
        // the restored version's text where it differs from the current one's; null when
        // any difference has no text of its own
        public IReadOnlyList<VersionRestoreChange>? Changes { get; set; }
        // the version's name in the restored culture where it differs from the current one's
        public VersionRestoreNameChange? NameChange { get; set; }
        // whether the restored culture keeps a draft; null when that cannot be told
        public bool? DraftKept { get; set; }
        // the version listing's date for the restored version; null when it was not found
        public DateTimeOffset? SavedAt { get; set; }
        // each changed plain-text property's text before and after the restore; null when any
        // difference is not plain text
        public IReadOnlyList<LocalWriteDelta>? Deltas { get; set; }
    }
}
