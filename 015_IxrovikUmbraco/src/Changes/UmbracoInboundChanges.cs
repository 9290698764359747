using System.Text.Json;

using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// Reads the notifications the Ixrovik.Umbraco package delivers and turns them into changes the
/// host can act on. Every event is checked first: its members, the kind of thing it names, its
/// change kinds and its revision; a change that names another mount's store is not followed.
/// </summary>
internal sealed class UmbracoInboundChanges : IInboundChangeExtension
{
    private readonly UmbracoMount _mount;

    public UmbracoInboundChanges(UmbracoMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    /// <summary>
    /// The last delegate passes the validated changes through unchanged.
    /// </summary>
    public InboundParse Parse(InboundDelivery delivery)
    {
        // The event's shape is Kit's; what Umbraco puts in it, and which kinds there are, is Umbraco's.
        return InboundEventEnvelope.Parse(
            delivery,
            EventMembers,
            Plain,
            Change,
            static changes => changes);
    }

    public Task FollowAsync(IReadOnlyList<InboundChange> changes, bool announce, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);

        UmbracoStoreReads reads = _mount.Reads;
        foreach (InboundChange change in changes)
        {
            // A change that was validated against another mount's store is not the host's to forget.
            if (!string.Equals(change.StoreId, _mount.StoreId, StringComparison.Ordinal)) continue;
            if (change.ItemId is not { } id) continue;

            // "Held" before the change is applied: whether another caller could now be holding what this
            // change names, and so whether a caller holding an older read must be told to start again.
            bool held = reads.Holds(id);
            // An update forgets only the item; any other kind forgets its place too, since a
            // create, delete or move changes what sits there.
            if (change.Kind == InboundChangeKind.Saved)
            {
                reads.Forget(id);
            }
            else
            {
                reads.ForgetPlace([id]);
            }
            // After a gap, whatever was last served cannot be compared with a later one by identity alone,
            // so no read is honoured across it.
            if (change.Revision?.Gap == true) reads.Types.Forget();

            // What the host is told is what needs re-reading, not the raw kinds: a change that keeps the same
            // place still ends up with that place looking different, because everything below it did.
            if (announce && held && !_mount.Journal.IsOwn(id, change.Revision))
            {
                bool deleted = change.Kind == InboundChangeKind.Deleted;
                _mount.Changes.Notify(ChangeNotice.Outside(
                    _mount.StoreId,
                    id,
                    deleted ? ContentChangeKind.Deleted : ContentChangeKind.Saved,
                    _mount.Changes.BackendId));
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The members an event may carry; every one must also pass Plain.
    /// </summary>
    public static IReadOnlySet<string> EventMembers { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "id", "entityType", "revision", "revisionId", "previousRevisionId", "kinds", "cultures", "writer", "utc"
    };

    private static bool Plain(string name, JsonElement value)
    {
        if (name is "kinds" or "cultures")
        {
            // An empty array passes here; Change then refuses empty kinds.
            return value.ValueKind == JsonValueKind.Array && value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String);
        }

        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.Null;
    }

    private (InboundChange? Change, InboundRefusal? Refusal, string? Reason) Change(JsonElement e)
    {
        if (!Guid.TryParse(InboundEventEnvelope.Text(e, "id"), out Guid id) || id == Guid.Empty)
            return (null, InboundRefusal.Malformed, "no entity id");

        string entityType = InboundEventEnvelope.Text(e, "entityType");
        // Only documents and media are followed; any other entity type refuses the whole event.
        if (entityType is not ("document" or "media")) return (null, InboundRefusal.Malformed, "an unknown entity type");

        IReadOnlyList<string> kinds = Strings(e, "kinds");
        if (kinds.Count == 0 || kinds.Any(k => !IxrovikChangeKinds.All.Contains(k)))
            return (null, InboundRefusal.Malformed, "an unknown change kind");
        // A gap is passed on to revision parsing and later clears the type cache.
        bool gap = kinds.Contains("gap");

        RevisionIdentity? revision = UmbracoRevisions.OfId(
            InboundEventEnvelope.Text(e, "revisionId"),
            InboundEventEnvelope.Text(e, "previousRevisionId"),
            gap);
        // The numeric "revision" must match the ordinal derived from revisionId, so two
        // disagreeing revision fields refuse the event.
        if (revision is null || !e.TryGetProperty("revision", out JsonElement ordinal)
            || ordinal.ValueKind != JsonValueKind.Number || !ordinal.TryGetInt64(out long number)
            || number != revision.Ordinal)
        {
            return (null, InboundRefusal.Malformed, "no revision");
        }

        // A gap's writer is not "the writer", it is "the writers", which is not one value; and an
        // unreadable writer and an absent one both fall to "not Ixrovik", per the contract.
        string? writer = gap ? null
            : Guid.TryParse(InboundEventEnvelope.Text(e, "writer"), out Guid writerId) && writerId != Guid.Empty
                ? writerId.ToString("D")
                : null;

        // A timestamp that is missing or unreadable is left unknown; a readable one is held in UTC.
        DateTimeOffset? changedAt = e.TryGetProperty("utc", out JsonElement utc)
            && utc.ValueKind == JsonValueKind.String && utc.TryGetDateTimeOffset(out DateTimeOffset instant)
                ? instant.ToUniversalTime()
                : null;

        return (new InboundChange(
            _mount.StoreId,
            entityType,
            UmbracoChangeJournal.NativeId(id),
            id,
            KindOf(kinds),
            revision,
            writer,
            changedAt,
            // The key names the entity and its revision, so a repeated delivery of one entry is recognised.
            deliveryKey: "umb:" + id.ToString("N") + ":" + revision.Id), null, null);
    }

    /// <summary>
    /// What actually happened to the entry, out of what Umbraco reports as having changed: a deletion
    /// first, then a creation, then a change of content.
    /// </summary>
    internal static InboundChangeKind KindOf(IReadOnlyCollection<string> kinds)
    {
        // Order matters: a list holding both "deleted" and "created" reads as a deletion, and
        // "created" with "content" as a creation.
        return kinds.Contains("deleted") ? InboundChangeKind.Deleted
            : kinds.Contains("created") ? InboundChangeKind.Created
            : kinds.Contains("content") || kinds.Contains("gap")
                ? InboundChangeKind.Saved
                // A list that only renamed or re-typed the entry is still a change to its subtree.
                : InboundChangeKind.Structure;
    }

    private static IReadOnlyList<string> Strings(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array) return Array.Empty<string>();

        // A non-string entry reads as empty text, which the known-kinds check then refuses.
        return value.EnumerateArray().Select(v => v.GetString() ?? string.Empty).ToArray();
    }

}
