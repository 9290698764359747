using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Revisions;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The Versions pane over Contentful's entry snapshots: it lists an entry's current draft and its
/// snapshots, reads one of them back, and restores a snapshot's stored values as a new draft.
/// Reads and restores run with the acting person's own Contentful access; a person this mount
/// cannot vouch for reads and restores nothing.
/// </summary>
internal sealed partial class ContentfulVersionHistory : IVersionHistoryExtension
{
    /// <summary>
    /// Row id of the entry's current draft; ReadAsync and RestoreAsync compare version ids against
    /// it ordinally before treating the id as a snapshot id.
    /// </summary>
    internal const string DraftVersionId = "draft";

    // Every restore refusal ends with this clause: nothing is written on any of them.
    private const string NothingRestored = "Nothing was restored.";

    // Who each snapshot names is a per-user GET, so the pane caches it briefly.
    internal static readonly TimeSpan NameLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Past this many cached names the whole cache is cleared rather than trimmed, so memory stays
    /// bounded at the cost of re-reading names.
    /// </summary>
    private const int MaxNames = 512;

    private readonly ContentfulEditableContent _editable;
    private readonly IContentAccess _access;
    private readonly IContentfulPilotEntries _entries;
    private readonly ICmaGateway _gateway;
    private readonly IContentfulMountAttribution _attribution;
    /// <summary>
    /// Keyed by acting subject and user id, so one person's readable name is never served to
    /// another person.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Name, DateTimeOffset Fetched)> _names = new(StringComparer.Ordinal);

    public ContentfulVersionHistory(
        ContentfulEditableContent editable,
        IContentAccess access,
        IContentfulPilotEntries entries,
        ICmaGateway gateway,
        IContentfulMountAttribution attribution)
    {
        _editable = editable ?? throw new ArgumentNullException(nameof(editable));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _attribution = attribution ?? throw new ArgumentNullException(nameof(attribution));
    }

    public async Task<VersionHistoryPage> ListAsync(
        ContentRef item,
        ActingSubject person,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(person);
        VersionHistoryPage.CheckPage(page, pageSize);

        // Refuse before any Contentful call: an unverified claimant marker reads nothing.
        if (!ReadsFor(person)) return new VersionHistoryPage(NotRead());

        // Store, existence, read access and locale are all checked before any per-person
        // Contentful call.
        var resolved = await EntryAsync(item, cancellationToken).ConfigureAwait(false);
        if (resolved.Refusal is not null) return new VersionHistoryPage(resolved.Refusal);
        var entry = resolved.Entry!;

        var call = new CmaCallContext(person);
        try
        {
            var draft = await _gateway.GetEntryAsync(entry.EntrySysId, cancellationToken, call).ConfigureAwait(false);
            // Pages count from 0 and the draft holds the listing's first place: page 0 is the
            // draft and pageSize - 1 snapshots, page 2 of size 20 skips 39 snapshots.
            var skip = page == 0 ? 0 : page * pageSize - 1;
            var take = page == 0 ? pageSize - 1 : pageSize;
            // The listing is asked for at least one snapshot, so its total is known even when the
            // page holds the draft alone.
            var snapshots = await _gateway.GetEntrySnapshotsAsync(entry.EntrySysId, skip, Math.Max(1, take), cancellationToken, call).ConfigureAwait(false);
            // This fetches the entry a second time instead of using the draft above.
            var published = await IsPublishedAsync(entry.EntrySysId, call, cancellationToken).ConfigureAwait(false);
            var draftKept = DraftKept(draft);

            var rows = new List<(string Id, DateTimeOffset At, string? Author, bool IsDraft, bool IsPublished)>();
            // The open row is the entry's current draft, shown on the first page only.
            if (page == 0)
            {
                // The draft row's date falls back to the newest snapshot date when the entry
                // carries no dates of its own.
                rows.Add((DraftVersionId, DraftDate(draft, snapshots.Items.FirstOrDefault()?.CreatedAt), UpdatedByOf(draft), true, false));
            }
            // The newest snapshot is the published state when the entry is published.
            rows.AddRange(snapshots.Items.Take(take).Select((snapshot, index) =>
                (snapshot.Id, snapshot.CreatedAt, snapshot.CreatedBy, false, published && skip + index == 0)));

            // A name that cannot be read is left out, never invented.
            var names = await NamesAsync(rows.Select(row => row.Author), person, call, cancellationToken).ConfigureAwait(false);

            // Only the draft row carries DraftKept; snapshot rows report null.
            var entries = rows.Select(row => new VersionHistoryEntry(
                    row.Id,
                    row.At,
                    row.Author is not null && names.TryGetValue(row.Author, out var author) ? author : null,
                    row.IsDraft,
                    row.IsPublished,
                    row.IsDraft ? draftKept : null))
                .ToArray();

            // The total counts the draft row beside every snapshot the listing reported.
            return new VersionHistoryPage(entries, snapshots.Total + 1, page, pageSize);
        }
        catch (Exception error) when (RefusalOf(error) is { } refused)
        {
            // Only failures RefusalOf recognises become a refusal; cancellation and anything
            // unmapped still throw.
            return new VersionHistoryPage(refused);
        }
    }

    public async Task<VersionHistoryValues> ReadAsync(
        ContentRef item,
        string versionId,
        ActingSubject person,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(person);
        // A blank version id is a caller error, not a refusal.
        if (string.IsNullOrWhiteSpace(versionId)) throw new ArgumentException("Name a version.", nameof(versionId));

        // Refused before any Contentful call, kept: an unverified claimant marker reads nothing.
        if (!ReadsFor(person)) return new VersionHistoryValues(versionId, NotRead());

        var entry = await EntryAsync(item, cancellationToken).ConfigureAwait(false);
        if (entry.Refusal is not null) return new VersionHistoryValues(versionId, entry.Refusal);

        var call = new CmaCallContext(person);
        try
        {
            // The open row reads back the entry's own document, never a snapshot.
            if (string.Equals(versionId, DraftVersionId, StringComparison.Ordinal))
            {
                var draft = await _gateway.GetEntryAsync(entry.Entry!.EntrySysId, cancellationToken, call).ConfigureAwait(false);
                return new VersionHistoryValues(
                    versionId,
                    NameOf(entry.Entry!, draft.Fields, draft.Version),
                    FieldsOf(entry.Entry!.ContentType, draft.Fields, item.Locale));
            }

            var snapshot = await _gateway.GetEntrySnapshotAsync(entry.Entry!.EntrySysId, versionId, cancellationToken, call).ConfigureAwait(false);
            // A snapshot the gateway reports as absent reads as NotFound, the same as a 404.
            if (snapshot is null) return new VersionHistoryValues(versionId, ContentfulVersionHistory.NoSuchVersion());

            return new VersionHistoryValues(
                versionId,
                NameOf(entry.Entry!, snapshot.Fields, snapshot.Version),
                FieldsOf(entry.Entry!.ContentType, snapshot.Fields, item.Locale));
        }
        catch (Exception error) when (RefusalOf(error) is { } refused)
        {
            // Any 404 during a read names the version as missing, since the entry itself was
            // already resolved.
            return new VersionHistoryValues(
                versionId,
                refused.Reason == VersionHistoryRefusalReason.NotFound ? ContentfulVersionHistory.NoSuchVersion() : refused);
        }
    }

    public async Task<VersionRestoreResult> RestoreAsync(
        ContentRef item,
        string versionId,
        RevisionToken expectedRevision,
        ActingSubject person,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(person);
        ArgumentNullException.ThrowIfNull(expectedRevision);
        if (string.IsNullOrWhiteSpace(versionId)) throw new ArgumentException("Name a version.", nameof(versionId));

        // A restore writes as the person, so it needs the same verified person a read does.
        if (!ReadsFor(person))
            return Refused(MutationOutcome.RejectionKind.Authorization, NotRead().Message + ' ' + NothingRestored);
        // The open row is the draft: restoring it is a no-op request, refused before any read.
        if (string.Equals(versionId, DraftVersionId, StringComparison.Ordinal))
            return Refused(MutationOutcome.RejectionKind.Applicability,
                "This is the entry's current draft, so there is nothing to restore. " + NothingRestored);

        // Draft and verification checks come first, so those refusals never touch Contentful or
        // the resolver.
        var resolved = await EntryAsync(item, cancellationToken).ConfigureAwait(false);
        if (resolved.Refusal is not null)
            return Refused(
                resolved.Refusal.Reason == VersionHistoryRefusalReason.Unauthorized ? MutationOutcome.RejectionKind.Authorization : MutationOutcome.RejectionKind.Applicability,
                resolved.Refusal.Message + ' ' + ContentfulVersionHistory.NothingRestored);

        // A revision that cannot be the entry's is a stale conflict, and nothing is written.
        if (ContentfulRevision.VersionFor(expectedRevision.Value, ContentfulRevision.CoordinateOf(_editable.Exact(item)), resolved.Entry!.EntrySysId) is not { } stored)
            return new VersionRestoreResult(new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed));

        // The snapshot is read before the draft is touched, so a refused or missing snapshot
        // writes nothing.
        CmaEntrySnapshot? snapshot;
        try
        {
            snapshot = await _gateway.GetEntrySnapshotAsync(
                resolved.Entry!.EntrySysId,
                versionId,
                cancellationToken,
                new CmaCallContext(person)).ConfigureAwait(false);
        }
        catch (Exception error) when (RefusalOf(error) is VersionHistoryRefusal refused)
        {
            // One read problem and two refusal shapes: the shared mapping (RefusalOf).
            return Refused(
                refused.Reason is VersionHistoryRefusalReason.Unauthorized or VersionHistoryRefusalReason.Unauthorized
                    ? MutationOutcome.RejectionKind.Authorization
                    : MutationOutcome.RejectionKind.Applicability,
                refused.Message + ' ' + ContentfulVersionHistory.NothingRestored);
        }

        // A null snapshot is reported as not a version of this entry, with nothing written.
        if (snapshot is null)
            return Refused(MutationOutcome.RejectionKind.Applicability,
                "This is not a version of this entry. " + ContentfulVersionHistory.NothingRestored);

        // What the restored values turn out to be is only known against the CURRENT draft, so the
        // plan is computed there.
        var stated = new RestoreStatement();
        // The same per-person context serves every link lookup made while planning.
        var call = new CmaCallContext(person);
        // The planner runs against the draft the editable layer holds at write time;
        // expectedRevision lets that layer detect a draft that moved on.
        var outcome = await _editable.RestoreStoredValuesAsync(
            item,
            expectedRevision,
            (current, draft) => PlanAsync(current, draft, snapshot, item.Locale, stated, call, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // Changes, name change and DraftKept are set by the plan callbacks, so they hold only when
        // the write succeeded.
        return outcome is MutationOutcome.Succeeded succeeded
            ? new VersionRestoreResult(
                succeeded,
                stated.Changes,
                stated.Changes is null ? null : stated.NameChange,
                // createdAt of that same snapshot — the state's own age, never the restore's one.
                snapshot.CreatedAt,
                stated.DraftKept)
            : new VersionRestoreResult(outcome);
    }

    // sys.updatedBy as the CMA names it ({ "sys": { "type": "Link", "linkType": "User", "id" } });
    // a document without it yields no name, never a wrong one.
    private static string? UpdatedByOf(CmaEntry draft) => draft.SourceDocument?["sys"]?["updatedBy"]?["sys"]?["id"] is JsonValue updater
        && updater.TryGetValue<string>(out var id)
        && !string.IsNullOrWhiteSpace(id)
            ? id
            : null;

    // Display names for the users the rows name, reused from a short-lived memory per acting
    // person. Users that cannot be read stay unnamed — never an error, never a guess.
    private async Task<IReadOnlyDictionary<string, string>> NamesAsync(
        IEnumerable<string?> users,
        ActingSubject person,
        CmaCallContext call,
        CancellationToken cancellationToken)
    {
        // Only names actually read or cached land here; missing authors simply have no key.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var now = DateTimeOffset.UtcNow;
        foreach (var user in users.OfType<string>().Distinct(StringComparer.Ordinal))
        {
            // The separator keeps "ab"+"c" and "a"+"bc" from forming the same key; a missing
            // subject id maps to an empty prefix.
            var key = (person.SubjectId ?? string.Empty) + '\u001F' + user;
            // An entry is reused only for its ten minutes; an older one is refetched and
            // overwritten.
            if (_names.TryGetValue(key, out var known) && now - known.Fetched < NameLifetime)
            {
                names[user] = known.Name;
                continue;
            }
            try
            {
                // Only a found user with a display name is recorded; any other result leaves the
                // author unnamed.
                if (await _gateway.GetSpaceUserAsync(user, cancellationToken, call).ConfigureAwait(false) is CmaSpaceUserRead.Found { User: { DisplayName: { } name } })
                {
                    names[user] = name;
                    // Clearing happens before the insert, so the count can reach MaxNames and then
                    // restarts at one.
                    if (_names.Count >= ContentfulVersionHistory.MaxNames) _names.Clear();
                    _names[key] = (name, now);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Deleted accounts and users the space cannot serve stay unnamed.
            }
        }
        return names;
    }

    /// <summary>
    /// Whether the entry holds a pending draft over its published state: <c>true</c> when the draft
    /// sits exactly one version ahead of the published one, <c>false</c> otherwise, and
    /// <see langword="null"/> when the entry carries no sys state.
    /// </summary>
    internal static bool? DraftKept(CmaEntry draft)
    {
        // Example: published version 4 and draft version 5 gives true; draft 6 gives false, and an
        // unpublished entry gives false.
        if (draft.SysState is { } state) return draft.Version == state.PublishedVersion + 1;
        return null;
    }

    private static DateTimeOffset DraftDate(CmaEntry draft, DateTimeOffset? newestSnapshot)
    {
        // DateTimeOffset.MinValue is the last resort when neither the draft nor a snapshot has a
        // date.
        var date = draft.UpdatedAt ?? draft.CreatedAt ?? newestSnapshot ?? DateTimeOffset.MinValue;
        // The later of the draft's own date and the newest snapshot wins, so the draft row never
        // sorts below a snapshot.
        return newestSnapshot is { } newer && newer > date ? newer : date;
    }

    private IReadOnlyList<VersionHistoryField> FieldsOf(CdaContentType type, JsonObject fields, string locale)
    {
        // An omitted field is not this surface's to show.
        return type.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Id) && !field.Omitted)
            .Select(field => new VersionHistoryField(
                ContentfulVersionHistory.FieldIdOf(type, field),
                field.Name ?? field.Id!,
                TextOf(field, ContentfulFieldPatches.Value(
                    fields,
                    field.Id!,
                    field.Localized ? locale : _entries.DefaultLocale)),
                !field.Localized))  // one value for every locale
            .ToArray();
    }

    private string? NameOf(ContentfulPilotEntry entry, JsonObject fields, int? version)
    {
        // The identity lookup needs a version of at least 1, so a missing or zero version is
        // passed as 1.
        var identity = _entries.IdentityOf(entry.ContentType, entry.EntrySysId, new CmaEntry(Math.Max(1, version ?? 1), fields, null));
        var name = identity?.Item1;
        // An empty name counts as no name.
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>The stable field id a restore change row and a Versions detail row both name — the content type's field id.</summary>
    private static string FieldIdOf(CdaContentType type, CdaContentTypeField field) =>
        ContentfulIds.TemplateField(type.Sys.Id, field.Id!).ToString("D");

    // One stored value as the pane compares and shows it: text through the canonical mapping when
    // it covers the field, the locale's own Contentful JSON otherwise.
    private string? TextOf(CdaContentTypeField field, JsonElement stored)
    {
        // An absent or null stored value shows as no text, never an empty string.
        if (stored.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        var canonical = CanonicalFieldMapper.ToCanonical(field, stored, _entries.StoreId);
        // Uncovered or text-less values fall back to the raw Contentful JSON for that locale.
        return canonical.IsCovered && canonical.Value!.CanonicalValue is { } text ? text : ContentfulBrowseValues.NativeOf(stored);
    }

    // Compared as the service would store them: absence and an explicit null are the same.
    private static bool SameStored(JsonElement before, JsonElement after)
    {
        var beforeAbsent = before.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        var afterAbsent = after.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        // Absent and null match each other, but never a present value, even an empty one.
        if (beforeAbsent || afterAbsent) return beforeAbsent && afterAbsent;
        return JsonElement.DeepEquals(before, after);
    }

    private static void Set(JsonObject fields, string fieldId, string locale, JsonElement value)
    {
        // An absent value never creates an empty locale map for a field that has none.
        if (fields[fieldId] is not JsonObject localized)
        {
            if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return;
            fields[fieldId] = localized = new JsonObject();
        }
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            localized.Remove(locale);
            // A field left with no locales is removed, so the document never keeps an empty field
            // object.
            if (localized.Count == 0) fields.Remove(fieldId);
            return;
        }
        // The value is copied through its raw text because a JsonElement cannot be placed into a
        // JsonObject directly.
        localized[locale] = JsonNode.Parse(value.GetRawText());
    }

    /// <summary>
    /// The link ids one stored value names — Reference and ReferenceCollection both store
    /// <c>{ "sys": { "type": "Link", "linkType": "Entry"/…, "id": … } }</c> (single or a list).
    /// </summary>
    private static IEnumerable<string> LinkIds(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var link in value.EnumerateArray())
            {
                if (ContentfulVersionHistory.LinkIdOf(link) is { } fromArray) yield return fromArray;
            }
            yield break;
        }
        if (ContentfulVersionHistory.LinkIdOf(value) is { } single) yield return single;
    }

    /// <summary>
    /// Only a non-blank string id under an object "sys" counts; malformed links yield nothing.
    /// </summary>
    private static string? LinkIdOf(JsonElement link) => link.ValueKind is JsonValueKind.Object
        && link.TryGetProperty("sys", out var sys)
        && sys.ValueKind is JsonValueKind.Object
        && sys.TryGetProperty("id", out var id) && id.ValueKind is JsonValueKind.String && !string.IsNullOrWhiteSpace(id.GetString())
            ? id.GetString()
            : null;

    // Readable only for a user the mount's own attribution names, and only with an active link or
    // a service grant for that person.
    private bool ReadsFor(ActingSubject person)
    {
        // The mount's attributed subject must be a user and exactly the acting person, compared
        // ordinally.
        var claimed = _attribution.ActingSubject;
        return person.Kind == ActingSubjectKind.User
            && !string.IsNullOrWhiteSpace(person.SubjectId)
            && claimed.Kind == ActingSubjectKind.User
            && string.Equals(claimed.SubjectId, person.SubjectId, StringComparison.Ordinal)
            && (_attribution.RequiresLinkedUser
                ? _attribution.HasActiveLink(person)
                : _attribution.HasServiceGrant(person));
    }

    // Maps a failed Contentful call to the refusal the pane says; anything else is not handled here.
    private static VersionHistoryRefusal? RefusalOf(Exception error) => error switch
    {
        ContentOperationRefusedException { Reason: ContentOperationRefusalReason.IdentityUnknown } refused
            => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, refused.Message),
        ContentOperationRefusedException refused
            => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, refused.Message),
        CmaUnauthorizedException
            => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "Contentful rejected the credential: sign in to Contentful again (or reconnect the mount)."),
        CmaForbiddenException
            => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unauthorized, "Your Contentful account may not read this entry's versions."),
        HttpRequestException { StatusCode: HttpStatusCode.NotFound }
            => NotFound("This entry no longer exists in Contentful (or your account may not read it)."),
        HttpRequestException or CmaRateLimitException or TimeoutException
            => new VersionHistoryRefusal(VersionHistoryRefusalReason.Unavailable, "Contentful could not answer this entry's versions now. Try again in a moment."),
        _ => null,
    };

    /// <summary>
    /// Every restore refusal is a Rejected outcome with no field rejections attached.
    /// </summary>
    private static VersionRestoreResult Refused(MutationOutcome.RejectionKind kind, string message) =>
        new(new MutationOutcome.Rejected(kind, message, null));

    private static VersionHistoryRefusal NotRead() => new(
        VersionHistoryRefusalReason.Unauthorized,
        "This Contentful view reads for another person: the space's versions are read with your own access.");

    private static VersionHistoryRefusal NoSuchVersion() => NotFound("This entry has no such version in Contentful.");

    private static VersionHistoryRefusal NotFound(string message) => new(VersionHistoryRefusalReason.NotFound, message);

    private async Task<(ContentfulPilotEntry? Entry, VersionHistoryRefusal? Refusal)> EntryAsync(
        ContentRef item,
        CancellationToken cancellationToken)
    {
        // Store ids compare ordinally; an item of another store is NotFound, not a permission
        // refusal.
        if (!string.Equals(item.StoreId, _entries.StoreId, StringComparison.Ordinal))
            return (null, new(VersionHistoryRefusalReason.NotFound, "This is not an entry of this Contentful space."));

        // An asset resolves to nothing here: Contentful keeps no entry snapshots for assets.
        var shared = await _editable.ResolveAsync(item, cancellationToken).ConfigureAwait(false);
        if (shared is null)
            return (null, new(VersionHistoryRefusalReason.NotFound, _editable.ResolveAsset(item) is not null
                ? "A Contentful asset keeps no versions Ixrovik reads: only entries do."
                : "This is not an entry of this Contentful space (or it no longer exists)."));

        // Read access is checked only after resolution, so a missing entry and a forbidden one
        // give different messages.
        if (!_access.MayRead(item, null))
            return (null, new(VersionHistoryRefusalReason.Unauthorized, "Your account may not read this entry."));

        // Locale codes compare case-insensitively: spaces often declare them lower-cased.
        if (!_editable.Locales.Any(declared => string.Equals(declared.Code, item.Locale, StringComparison.OrdinalIgnoreCase)))
            return (null, new(VersionHistoryRefusalReason.NotFound, item.Locale + " is not a locale of this Contentful space."));

        return (shared, null);
    }

    /// <summary>Whether the entry currently has a published state.</summary>
    private async Task<bool> IsPublishedAsync(string entrySysId, CmaCallContext call, CancellationToken cancellationToken) =>
        (await _gateway.GetEntryAsync(entrySysId, cancellationToken, call).ConfigureAwait(false)).SysState?.PublishedVersion is not null;

    private async Task<ContentfulStoredValuesPlan> PlanAsync(
        ContentfulPilotEntry entry,
        CmaEntry draft,
        CmaEntrySnapshot snapshot,
        string locale,
        RestoreStatement stated,
        CmaCallContext call,
        CancellationToken cancellationToken)
    {
        var type = entry.ContentType;
        // The columns that route the entry within Contentful — its parent link and its owner —
        // are left as the current draft holds them.
        var placements = new[] { ContentfulPlacement.ParentLinkOf(type, _entries.ParentLinkField)?.Id, ContentfulOwnership.OwnerLinkOf(type, _entries.OwnerLinkField)?.Id }
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        // The plan edits a deep copy, so the draft the caller passed stays unchanged for the
        // change statement.
        var fields = (JsonObject)draft.Fields.DeepClone();
        var touched = new List<CdaContentTypeField>();
        // Fields the restore would change but may not: omitted and disabled ones refuse the whole
        // restore and are named.
        var locked = new List<CdaContentTypeField>();
        // Links whose target no longer exists are left out of the restore and reported.
        var warnings = new List<string>();
        foreach (var field in type.Fields)
        {
            // Fields without an id and the parent and owner links are never planned, whatever the
            // snapshot holds.
            if (string.IsNullOrWhiteSpace(field.Id) || placements.Contains(field.Id)) continue;
            // Non-localized fields are read and written under the space's default locale, not the
            // requested one.
            var fieldLocale = field.Localized ? locale : _entries.DefaultLocale;
            var before = ContentfulFieldPatches.Value(draft.Fields, field.Id, fieldLocale);
            var after = ContentfulFieldPatches.Value(snapshot.Fields, field.Id, fieldLocale);
            // Unchanged fields are skipped before the locked check, so an omitted or disabled
            // field blocks only when the snapshot differs.
            if (SameStored(before, after)) continue;
            if (field.Omitted || field.Disabled)
            {
                locked.Add(field);
                continue;
            }
            // Link targets are checked only for fields that actually change.
            var cleaned = await WithoutGoneLinksAsync(field, before, after, call, cancellationToken).ConfigureAwait(false);
            var absent = cleaned.RemovedCount;
            if (absent > 0)
            {
                var named = absent == 1 ? "entry" : "entries";
                warnings.Add($"This version linked {absent} {named} in '{field.Name ?? field.Id}' that no longer exist in Contentful: "
                    + "the restore left those links out.");
            }
            // A field whose gone links were its only difference is left as the draft holds it.
            if (SameStored(before, cleaned.Value)) continue;
            touched.Add(field);
            Set(fields, field.Id, fieldLocale, cleaned.Value);
        }
        // Any locked field refuses the whole restore, even when other fields could be written.
        if (locked.Count > 0)
        {
            return ContentfulStoredValuesPlan.Refuse(new MutationOutcome.Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "This version holds other values in " + string.Join(", ", locked.Select(field => "'" + (field.Name ?? field.Id) + "'"))
                + ", which the content type does not let anyone edit, so restoring it would change them. "
                + ContentfulVersionHistory.NothingRestored,
                locked.Select(field => new FieldRejection(field.Id!, "The content type disables this field for editing."))));
        }

        // DraftKept is recorded only on the write path; a refused plan leaves it null.
        stated.DraftKept = DraftKept(draft);
        return ContentfulStoredValuesPlan.Write(
            fields,
            touched.Select(field => field.Id!).ToList(),
            written => StateChanges(entry, draft, written, touched, locale, stated),
            warnings);
    }

    /// <summary>
    /// The changes the written values make against the draft they replaced. When a stored value
    /// changed but its text does not show the difference, no change list is stated at all.
    /// </summary>
    private void StateChanges(
        ContentfulPilotEntry entry,
        CmaEntry draft,
        JsonObject written,
        IReadOnlyList<CdaContentTypeField> touched,
        string locale,
        RestoreStatement stated)
    {
        var type = entry.ContentType;
        var changes = new List<VersionRestoreChange>();
        // One change whose text looks identical drops the whole change list, so no partial list is
        // ever stated.
        var describable = true;
        foreach (var field in touched)
        {
            var fieldLocale = field.Localized ? locale : _entries.DefaultLocale;
            var beforeValue = ContentfulFieldPatches.Value(draft.Fields, field.Id!, fieldLocale);
            var afterValue = ContentfulFieldPatches.Value(written, field.Id!, fieldLocale);
            // Fields the write left as they were are not listed, even if the plan touched them.
            if (SameStored(beforeValue, afterValue)) continue;
            var before = TextOf(field, beforeValue);
            var after = TextOf(field, afterValue);
            if (string.Equals(before, after, StringComparison.Ordinal))
            {
                describable = false;
                continue;
            }
            changes.Add(new VersionRestoreChange(FieldIdOf(type, field), field.Name ?? field.Id!, before, after));
        }
        var nameBefore = NameOf(entry, draft.Fields, draft.Version);
        // The draft's version is reused for the written values so only the fields differ between
        // the two names.
        var nameAfter = NameOf(entry, written, draft.Version);
        stated.Changes = describable ? changes : null;
        stated.NameChange = string.Equals(nameBefore, nameAfter, StringComparison.Ordinal) ? null : new VersionRestoreNameChange(nameBefore, nameAfter);
    }

    /// <summary>
    /// Filled by the plan callbacks so RestoreAsync can report what the write did once it returns.
    /// </summary>
    private sealed class RestoreStatement
    {
        public IReadOnlyList<VersionRestoreChange>? Changes { get; set; }

        public VersionRestoreNameChange? NameChange { get; set; }

        public bool? DraftKept { get; set; }
    }
}
