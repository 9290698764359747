/*
 * Turns TYPO3 change notices into mount-neutral InboundChange facts and feeds those facts back
 * into the mount's change following. Parse checks a pushed envelope: each event needs an id and a
 * table and uid that the mount's schema knows, and top-level properties must name this
 * installation and workspace. FollowAsync turns accepted facts back into minimal change entries
 * for the mount's follower, and wakes the follower when a fact carries no revision. Logged reads
 * the entries the change log polls into fuller facts that carry kind, revision, actor and time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Writes;

namespace Ixrovik.Typo3.Changes;

/// <summary>
/// The TYPO3 provider's inbound change-notification interpreter: it validates the connector's
/// plain event envelope into mount-neutral <see cref="InboundChange"/> facts.
/// </summary>
internal sealed class Typo3InboundChanges : IInboundChangeExtension
{
    /// <summary>
    /// A record in the mount's store — a TYPO3 provider's native kind.
    /// </summary>
    public const string RecordKind = "record";

    private readonly Typo3Mount _mount;

    public Typo3InboundChanges(Typo3Mount mount) => _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    /// <summary>The keys an event body may carry.</summary>
    public static IReadOnlySet<string> EventMembers { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "event", "table", "uid" };

    // ---- validation --------------------------------------------------------

    public InboundParse Parse(InboundDelivery delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);

        // The shared parser receives the allowed event keys, a rule that every event value be a
        // scalar, the per-event reader, the collector, and the check for properties outside the
        // events.
        return InboundEventEnvelope.Parse(
            delivery,
            EventMembers,
            (_, value) => InboundEventEnvelope.IsScalar(value),
            Event,
            Changes,
            Envelope);
    }

    /// <summary>
    /// Only two top-level properties pass. installation must be a string equal to the mount's
    /// identity in "D" form, and workspace must be a number equal to the mount's workspace. A wrong
    /// value is refused as another store's, and any other name is malformed, quoted to at most 40
    /// characters.
    /// </summary>
    private (InboundRefusal Refusal, string Detail)? Envelope(string name, System.Text.Json.JsonElement value) =>
        name switch
        {
            "installation" when value.ValueKind == System.Text.Json.JsonValueKind.String &&
                                string.Equals(value.GetString(), _mount.Installation.Identity.ToString("D"), StringComparison.Ordinal) => null,
            "workspace" when value.ValueKind == System.Text.Json.JsonValueKind.Number &&
                             value.TryGetInt64(out var workspace) &&
                             workspace == _mount.Installation.Workspace => null,
            "installation" => (InboundRefusal.NotThisStore, "another installation"),
            "workspace" => (InboundRefusal.NotThisStore, "another workspace"),
            _ => (
                InboundRefusal.Malformed,
                "a property beyond the events: " + (name.Length <= 40 ? name : name[..40])),
        };

    /// <summary>
    /// Records whose identity conflicts in the mount are dropped silently rather than refused. Each
    /// remaining event becomes a Saved fact keyed "t3:" plus its event id, with no revision, actor
    /// or time.
    /// </summary>
    private IReadOnlyList<InboundChange> Changes(IReadOnlyList<(string EventId, RecordAddress Record)> events) =>
        events
            .Where(entry => !_mount.Identities.IsConflicting(entry.Record))
            .Select(entry => new InboundChange(
                _mount.StoreId,
                RecordKind,
                entry.Record.ToString(),
                _mount.Reads.IdOf(entry.Record),
                InboundChangeKind.Saved,
                null,
                null,
                null,
                "t3:" + entry.EventId,
                null))
            .ToArray();

    private (
        (string EventId, RecordAddress Record) Value,
        InboundRefusal? Refusal,
        string? Detail) Event(System.Text.Json.JsonElement e)
    {
        var eventId = InboundEventEnvelope.Text(e, "event");
        var table = InboundEventEnvelope.Text(e, "table");
        // A missing event id is refused, and so is one longer than 64 characters, the same cap
        // Logged applies.
        if (eventId is null || eventId.Length > 64)
        {
            return (default, InboundRefusal.Malformed, "no event id");
        }

        // uid must fit a long and pass IsUid, and the table must pass IsTable and be a table the
        // mount's schema names.
        if (table is null ||
            !e.TryGetProperty("uid", out var uid) ||
            !uid.TryGetInt64(out var uidValue) ||
            !RecordAddress.IsTable(table) ||
            !RecordAddress.IsUid(uidValue) ||
            _mount.Schema.Table(table) is null)
        {
            // A record the mount's schema does not name.
            return (default, InboundRefusal.Malformed, "no record of this store");
        }

        return ((eventId, RecordAddress.Of(table, uidValue)), null, null);
    }

    // ---- follow ------------------------------------------------------------

    public Task FollowAsync(IReadOnlyList<InboundChange> changes, bool announce, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);

        var entries = new List<ChangeEntry>();
        foreach (var change in changes)
        {
            // Facts for another store, another kind or an unparseable native id are skipped, so a
            // mixed list is filtered rather than refused.
            if (!string.Equals(change.StoreId, _mount.StoreId, StringComparison.Ordinal) ||
                change.ResourceKind != RecordKind ||
                !RecordAddress.TryParse(change.NativeId, out var record))
            {
                continue;
            }

            // Only the revision ordinal, table, uid and action carry meaning here; the other
            // members stay zero or empty. A fact with no revision gives ordinal 0.
            entries.Add(new ChangeEntry(
                0,
                string.Empty,
                0,
                change.Revision?.Ordinal ?? 0,
                record.Table,
                record.Uid,
                ActionOf(change.Kind),
                null,
                0,
                null,
                null));
        }

        // announce is false here, whereas the change log's own polled batches are followed with
        // announce set to true.
        _mount.Following.Follow(entries, announce: false);

        // A notice that names no revision: the follower seeks the head now instead of
        // waiting for the backstop.
        if (changes.Any(static change => change.Revision is null))
        {
            _mount.WakeFollower();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The identity a connector's change-log entry is notified under.
    /// </summary>
    internal static string LoggedKey(string eventId) => "t3:log:" + eventId;

    /// <summary>
    /// One mount's entries read into the knowledge they carry.
    /// </summary>
    /// <remarks>
    /// Entries that name a mutation, carry no usable event id, address no record, have an
    /// unknown action or a record the mount cannot address are not taken.
    /// </remarks>
    internal static IReadOnlyList<InboundChange> Logged(Typo3Mount mount, IReadOnlyList<ChangeEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(entries);

        var changes = new List<InboundChange>();
        foreach (var entry in entries)
        {
            // Entries that name a mutation are skipped, as are entries whose event id is empty or
            // longer than 64 characters.
            if (entry.Mutation is { Length: > 0 } || string.IsNullOrEmpty(entry.Event) || entry.Event.Length > 64)
            {
                continue;
            }

            if (!RecordAddress.IsTable(entry.Table) || !RecordAddress.IsUid(entry.Uid))
            {
                continue;
            }

            // Actions outside LoggedKind's list are skipped rather than guessed at.
            if (LoggedKind(entry.Action) is not { } kind)
            {
                continue;
            }

            var address = RecordAddress.Of(entry.Table, entry.Uid);
            // Conflicting identities are skipped, the same way Parse's Changes drops them.
            if (mount.Identities.IsConflicting(address))
            {
                continue;
            }

            // An absent or non-positive user is not a user, and the fact carries none.
            var actor = entry.User is > 0
                ? entry.User.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;

            // The key "t3:log:" plus the event id differs from the "t3:" keys of pushed events. An
            // At of zero or less leaves the time empty; any other value is read as Unix seconds.
            changes.Add(new InboundChange(
                mount.StoreId,
                RecordKind,
                address.ToString(),
                mount.Reads.IdOf(address),
                kind,
                Typo3Revisions.OfOrdinal(entry.Ord),
                actor,
                entry.At <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(entry.At),
                LoggedKey(entry.Event),
                null));
        }

        return changes;
    }

    /// <summary>
    /// restored counts as Created, and localized, edited and moved all count as Saved. Any other
    /// action yields null, so Logged skips the entry.
    /// </summary>
    internal static InboundChangeKind? LoggedKind(string action) => action switch
    {
        "created" or "restored" => InboundChangeKind.Created,
        "deleted" => InboundChangeKind.Deleted,
        "published" => InboundChangeKind.Published,
        "localized" or "edited" or "moved" => InboundChangeKind.Saved,
        _ => null,
    };

    /// <summary>
    /// Saved, and any kind not listed, maps to "edited", which LoggedKind reads back as Saved. A
    /// restored change therefore reaches the follower as "created".
    /// </summary>
    private static string ActionOf(InboundChangeKind kind) => kind switch
    {
        InboundChangeKind.Deleted => "deleted",
        InboundChangeKind.Created => "created",
        InboundChangeKind.Published => "published",
        _ => "edited",
    };
}
