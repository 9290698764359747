using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// The pending-apply row's value when applying a slot change touches one or
/// more owners' slots rather than a single entry's own fields.
/// <para>
/// The first owner is carried at the top level of the payload. Further owners
/// changed by the same apply ride in <see cref="More"/> within this one row,
/// so they are read, published and reverted together.
/// </para>
/// The format is fenced by <see cref="Prefix"/>: a payload from another
/// scheme must read as "not ours" rather than as a placement change.
/// </summary>
internal static class ContentfulPlacementPayload
{
    /// <summary>
    /// The trailing dot separates the scheme tag from the JSON. Is compares it ordinally and
    /// case-sensitively, so a differently cased tag reads as not ours.
    /// </summary>
    internal const string Prefix = "cfplace1.";

    public static bool Is(string payload) =>
        payload != null && payload.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// A change that only made blocks or only removed them, without a slot
    /// preimage.
    /// <para>
    /// An unplaced payload has exactly one owner, no further segments and no
    /// owner state. It must record made blocks or removed blocks, never both
    /// and never neither.
    /// </para>
    /// </summary>
    public static string WriteUnplaced(
        Guid owner,
        IReadOnlyList<Guid> made = null,
        IReadOnlyList<ContentRootBackup> unmade = null,
        IReadOnlyDictionary<Guid, string> unmadeFences = null)
    {
        // The rule has two halves. A record with no made and no removed blocks is rejected, and so
        // is one with both. Null lists count as empty.
        if ((made?.Count ?? 0) + (unmade?.Count ?? 0) == 0 ||
            (made?.Count ?? 0) > 0 && (unmade?.Count ?? 0) > 0)
        {
            throw new ArgumentException(
                "An unplaced payload either made blocks or removed them.", nameof(made));
        }

        return Prefix + JsonConvert.SerializeObject(new Wire
        {
            Owner = owner,
            Made = made?.ToList() ?? new List<Guid>(),
            Unmade = unmade?.ToList() ?? new List<ContentRootBackup>(),
            UnmadeFences = unmadeFences?.Count > 0
                ? new Dictionary<Guid, string>(unmadeFences) : null,
            Unplaced = true,
        });
    }

    /// <param name="ownerAfter">
    /// The owner's state after the write, or null when no owner state is
    /// carried. This overload always writes a single segment.
    /// </param>
    public static string Write(
        Guid owner,
        string slots,
        IReadOnlyList<Guid> made = null,
        IReadOnlyList<ContentRootBackup> unmade = null,
        IReadOnlyDictionary<Guid, string> unmadeFences = null,
        OwnerState ownerAfter = null) =>
        Write([new(owner, slots, ownerAfter)], made, unmade, unmadeFences);

    public static string Write(
        IReadOnlyList<Segment> segments,
        IReadOnlyList<Guid> made = null,
        IReadOnlyList<ContentRootBackup> unmade = null,
        IReadOnlyDictionary<Guid, string> unmadeFences = null)
    {
        if (segments is not { Count: > 0 })
        {
            throw new ArgumentException(
                "A placement payload names the slot owner it changed.", nameof(segments));
        }

        if (segments.Any(segment =>
            segment is null || string.IsNullOrWhiteSpace(segment.Slots)))
        {
            throw new ArgumentException(
                "A placement payload carries its slot preimage.", nameof(segments));
        }

        if (segments.Select(segment => segment.Owner).Distinct().Count() !=
            segments.Count)
        {
            throw new ArgumentException(
                "A placement payload names each slot owner once.", nameof(segments));
        }

        // Unlike WriteUnplaced, this accepts a write that neither made nor removed blocks, because
        // the slot preimage alone is a change worth reverting.
        if ((made?.Count ?? 0) > 0 && (unmade?.Count ?? 0) > 0)
        {
            throw new ArgumentException(
                "A placement write either made blocks or removed them, not both.",
                nameof(unmade));
        }

        // The first segment goes to the top-level fields, and Read rebuilds it as the first entry
        // of Segments. More stays null for a single owner, so its payload keeps the same shape as
        // one with no further owners.
        var primary = segments[0];
        return Prefix + JsonConvert.SerializeObject(new Wire
        {
            Owner = primary.Owner,
            Slots = primary.Slots,
            Made = made?.ToList() ?? new List<Guid>(),
            Unmade = unmade?.ToList() ?? new List<ContentRootBackup>(),
            UnmadeFences = unmadeFences?.Count > 0
                ? new Dictionary<Guid, string>(unmadeFences) : null,
            OwnerRevision = primary.OwnerAfter?.Revision,
            OwnerSlots = SlotsOf(primary.OwnerAfter),
            OwnerCells = CellsOf(primary.OwnerAfter),
            More = segments.Count == 1 ? null : segments
                .Skip(1)
                .Select(segment => new WireSegment
                {
                    Owner = segment.Owner,
                    Slots = segment.Slots,
                    OwnerRevision = segment.OwnerAfter?.Revision,
                    OwnerSlots = SlotsOf(segment.OwnerAfter),
                    OwnerCells = CellsOf(segment.OwnerAfter),
                })
                .ToList(),
        });
    }

    private static Dictionary<string, List<Guid>> SlotsOf(OwnerState state) =>
        state == null
            ? null
            : state.Slots.ToDictionary(
                slot => slot.Key,
                slot => slot.Value.ToList(),
                StringComparer.Ordinal);

    /// <summary>
    /// Cells is optional on OwnerState, so a null state or null cells both write no cell table.
    /// Dependency keys are copied into a case-insensitive table, so keys differing only in case
    /// collide during the copy.
    /// </summary>
    private static Dictionary<string, WireCell> CellsOf(OwnerState state) =>
        state?.Cells == null
            ? null
            : state.Cells.ToDictionary(
                cell => cell.Key,
                cell => new WireCell
                {
                    Locale = cell.Value.Locale,
                    Digest = cell.Value.Digest,
                    Dependencies = new Dictionary<string, string>(
                        cell.Value.Dependencies,
                        StringComparer.OrdinalIgnoreCase),
                },
                StringComparer.Ordinal);

    /// <summary>
    /// Owner state counts as absent when the revision is blank or the slot table is missing. A null
    /// slot list reads as an empty list. A cell lacking a locale or digest is dropped on its own,
    /// and the rest of the payload is kept.
    /// </summary>
    private static OwnerState StateOf(
        string revision,
        Dictionary<string, List<Guid>> slots,
        Dictionary<string, WireCell> cells = null) =>
        string.IsNullOrWhiteSpace(revision) || slots is null
            ? null
            : new OwnerState(
                revision,
                slots.ToDictionary(
                    slot => slot.Key,
                    slot => (IReadOnlyList<Guid>)(slot.Value ?? []),
                    StringComparer.Ordinal),
                cells?.Where(cell => cell.Value?.Locale != null && cell.Value.Digest != null)
                    .ToDictionary(
                        cell => cell.Key,
                        cell =>
                        {
                            var wireLocale = cell.Value.Locale;
                            var wireDigest = cell.Value.Digest;
                            var wireDependencies = cell.Value.Dependencies;
                            return new CellFence(
                                wireLocale,
                                wireDigest,
                                wireDependencies ?? []);
                        },
                        StringComparer.Ordinal));

    /// <summary>
    /// Decodes a payload written by <see cref="Write(IReadOnlyList{Segment}, IReadOnlyList{Guid}, IReadOnlyList{ContentRootBackup}, IReadOnlyDictionary{Guid, string})"/>
    /// or <see cref="WriteUnplaced"/>.
    /// <para>
    /// A payload that is not ours, does not parse or is inconsistent is
    /// treated as no payload at all and reads as null.
    /// </para>
    /// </summary>
    public static Body Read(string payload)
    {
        if (!Is(payload))
        {
            return null;
        }

        try
        {
            var wire = JsonConvert.DeserializeObject<Wire>(payload[Prefix.Length..]);
            // Unplaced is nullable on the wire, so a record without the field reads as a placed
            // change that must carry a slot preimage.
            var unplaced = wire?.Unplaced ?? false;
            if (wire == null ||
                wire.Owner == Guid.Empty ||
                !unplaced && string.IsNullOrWhiteSpace(wire.Slots))
            {
                return null;
            }

            // This mirrors WriteUnplaced: an unplaced record must name some made or removed block
            // and must not carry further owners.
            if (unplaced && ((wire.Made?.Count ?? 0) + (wire.Unmade?.Count ?? 0) == 0 ||
                            wire.More?.Count > 0))
            {
                return null;
            }

            // A null entry in the removed-block list would leave nothing to restore, so the whole
            // record is refused.
            if ((wire.Unmade ?? new List<ContentRootBackup>()).Any(backup => backup == null))
            {
                return null;
            }

            if ((wire.More ?? new List<WireSegment>()).Any(segment =>
                    segment == null ||
                    segment.Owner == Guid.Empty ||
                    string.IsNullOrWhiteSpace(segment.Slots)))
            {
                return null;
            }

            var segments = (wire.More ?? new List<WireSegment>())
                .Select(segment => new Segment(
                    segment.Owner,
                    segment.Slots,
                    StateOf(segment.OwnerRevision, segment.OwnerSlots, segment.OwnerCells)))
                .ToList();
            // The top-level owner is added before counting, so a repeat is caught across both
            // levels. For example, owners A, B and A give 2 distinct against 3 expected, and the
            // record is refused.
            if (segments.Select(segment => segment.Owner).Append(wire.Owner)
                    .Distinct()
                    .Count() != segments.Count + 1)
            {
                return null;
            }

            // An unplaced record has no preimage, so Slots comes back as an empty string rather
            // than null. More is null when there are no further owners, which matches what Write
            // produced.
            return new Body(
                wire.Owner,
                wire.Slots ?? string.Empty,
                wire.Made ?? new List<Guid>(),
                wire.Unmade ?? new List<ContentRootBackup>(),
                wire.UnmadeFences ?? new Dictionary<Guid, string>(),
                StateOf(wire.OwnerRevision, wire.OwnerSlots, wire.OwnerCells),
                segments.Count == 0 ? null : segments,
                unplaced);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The decoded value a placement row was staged with.
    /// </summary>
    /// <param name="Owner">
    /// The first owner the write changed. Further owners are carried in
    /// <paramref name="More"/>, each with its own slot-value preimage.
    /// </param>
    /// <param name="Slots">The first owner's opaque slot-value preimage.</param>
    /// <param name="Made">
    /// Blocks embedded by the same write.
    /// </param>
    internal sealed record Body(
        Guid Owner,
        string Slots,
        IReadOnlyList<Guid> Made,
        IReadOnlyList<ContentRootBackup> Unmade,
        IReadOnlyDictionary<Guid, string> UnmadeFences,
        OwnerState OwnerAfter,
        IReadOnlyList<Segment> More = null,
        bool Unplaced = false)
    {
        /// <summary>
        /// The top-level owner always comes first, followed by the further owners in their written
        /// order. This is the same order Write received them in.
        /// </summary>
        public IReadOnlyList<Segment> Segments =>
            [new(Owner, Slots, OwnerAfter), .. More ?? []];
    }

    internal sealed record Segment(Guid Owner, string Slots, OwnerState OwnerAfter);

    internal sealed record OwnerState(
        string Revision,
        IReadOnlyDictionary<string, IReadOnlyList<Guid>> Slots,
        IReadOnlyDictionary<string, CellFence> Cells = null);

    internal sealed record CellFence(
        string Locale,
        string Digest,
        IReadOnlyDictionary<string, string> Dependencies);

    /// <summary>
    /// Wire mirrors the JSON layout. Renaming a property changes the stored format and makes
    /// existing records unreadable.
    /// </summary>
    private sealed class Wire
    {
        public Guid Owner { get; set; }
        public string Slots { get; set; }
        public List<Guid> Made { get; set; }
        public List<ContentRootBackup> Unmade { get; set; }
        public Dictionary<Guid, string> UnmadeFences { get; set; }
        /// <summary>
        /// The owner's revision after the write.
        /// </summary>
        public string OwnerRevision { get; set; }
        /// <summary>
        /// The owner's complete slot table after the write.
        /// </summary>
        public Dictionary<string, List<Guid>> OwnerSlots { get; set; }
        public Dictionary<string, WireCell> OwnerCells { get; set; }
        public List<WireSegment> More { get; set; }
        /// <summary>
        /// Nullable so that WriteUnplaced's true is the only way to mark a record unplaced. Write
        /// leaves it null.
        /// </summary>
        public bool? Unplaced { get; set; }
    }

    /// <summary>
    /// A further owner carries the same fields as the top-level owner, except for the block lists
    /// and the unplaced flag, which apply to the whole write.
    /// </summary>
    private sealed class WireSegment
    {
        public Guid Owner { get; set; }
        public string Slots { get; set; }
        public string OwnerRevision { get; set; }
        public Dictionary<string, List<Guid>> OwnerSlots { get; set; }
        public Dictionary<string, WireCell> OwnerCells { get; set; }
    }

    private sealed class WireCell
    {
        public string Locale { get; set; }
        public string Digest { get; set; }
        public Dictionary<string, string> Dependencies { get; set; }
    }
}
