using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// Reconstructs an outside edit from the revision chain Ixrovik recorded while it owned the item. The chain
/// holds every version Ixrovik wrote and every version an outside save left standing; continuing it to the
/// live version leaves the outside writer's value for every field whose later value Ixrovik never chose.
/// </summary>
internal static class OutsideEditReconstructor
{
    /// <summary>
    /// Reconstructs the outside edit. It withholds the whole operation when the chain does not connect the last
    /// revision Ixrovik read to the live one, when Ixrovik's own saves do not account for the item's values,
    /// or when Ixrovik had no reading of the item at all.
    /// </summary>
    /// <param name="baseline">The last revision Ixrovik read, which must predate <paramref name="firstOutside"/>.</param>
    /// <param name="firstOutside">The earliest revision the edit left behind.</param>
    /// <param name="chain">Every revision from <paramref name="baseline"/> to <paramref name="final"/>, in order.</param>
    /// <param name="final">The live revision.</param>
    /// <param name="fields">The contract's display names and field types, keyed by data source field id.</param>
    public static OutsideReconstruction Reconstruct(ObservedState? baseline, RevisionIdentity firstOutside, IReadOnlyList<ChainVersion> chain, ObservedState final, IReadOnlyList<OutsideFieldFacts> fields)
    {
        ArgumentNullException.ThrowIfNull(firstOutside);
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(final);

        if (baseline is null)
            return OutsideReconstruction.Withheld("Ixrovik had not read the item before the edit.");
        // A baseline at or after the edit cannot show the values the edit replaced.
        if (baseline.Revision.Ordinal >= firstOutside.Ordinal)
            return OutsideReconstruction.Withheld("Ixrovik's last reading of the item is not older than the edit.");
        if (final.Revision.Ordinal < firstOutside.Ordinal)
            return OutsideReconstruction.Withheld("The item was read at a revision older than the edit.");

        // The chain must lead from the baseline to the live version by recorded succession alone.
        var at = baseline.Revision;
        foreach (var version in chain)
        {
            // Each revision must name the one before it; a break means a save went unrecorded and
            // its values cannot be attributed.
            if (!version.Revision.Follows(at))
                return OutsideReconstruction.Withheld($"Revision {version.Revision.PredecessorId ?? at.Id} of the item is not accounted for.");
            if (version.Step == ChainStep.Gap)
                return OutsideReconstruction.Withheld(version.GapReason ?? $"Revision {version.Revision.Id} of the item is not accounted for.");
            at = version.Revision;
        }

        // An empty or short chain that stops before the live revision leaves later saves
        // unexplained.
        if (!at.Equals(final.Revision))
            return OutsideReconstruction.Withheld($"Revision {final.Revision.Id} of the item is not accounted for.");

        // Every field touched anywhere is checked, in ordinal locale-then-field order so the
        // changes come out in a stable sequence; a key seen in several sources appears once.
        var keys = new SortedSet<(string, string)>(
            baseline.Values.Keys.Concat(final.Values.Keys)
                .Concat(chain.SelectMany(step => step.Deltas).Select(delta => (delta.Locale, delta.FieldId))),
            KeyOrder.Instance);
        // Duplicate entries for one field id keep the first; a field missing here still yields a
        // change, named by its id with an empty contract id.
        var facts = fields.GroupBy(field => field.FieldId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var changes = new List<OutsideFieldChange>();

        foreach (var key in keys)
        {
            // `before` is the last value known for the field; `pending` records that an outside save followed
            // the last Ixrovik write at this field, so its value is unknown until a later one states it.
            var before = baseline.Values.GetValueOrDefault(key);
            var segment = 0;
            var pending = false;

            foreach (var step in chain)
            {
                if (step.Step == ChainStep.Outside)
                {
                    pending = true;
                    continue;
                }
                // Steps that are neither Ixrovik saves nor outside saves neither carry values nor
                // make a field's value unknown.
                if (step.Step != ChainStep.Local)
                    continue;

                var delta = step.Deltas.FirstOrDefault(delta => string.Equals(delta.Locale, key.Item1, StringComparison.Ordinal) &&
                                                                string.Equals(delta.FieldId, key.Item2, StringComparison.Ordinal));
                if (delta is null)
                    continue;

                // A Ixrovik write whose recorded starting value differs from the last known one
                // means someone else changed the field in between; that is only explainable when
                // an outside save came after the last Ixrovik write.
                if (!string.Equals(before, delta.Before, StringComparison.Ordinal))
                {
                    if (!pending)
                        return OutsideReconstruction.Withheld("Ixrovik's own saves do not account for the item's values.");
                    // The outside writer's value is the one Ixrovik's next write found, so the
                    // change runs from the last known value to that write's starting value.
                    changes.Add(Change(key, segment, before, delta.Before, facts));
                }
                // Each Ixrovik write at the field starts a new segment, so changes to one field
                // in different gaps between Ixrovik's writes stay apart; segment 0 is before the
                // first write.
                segment++;
                before = delta.After;
                pending = false;
            }

            // A field absent from the live values compares as null, so a removed value counts as a
            // change to null.
            var after = final.Values.GetValueOrDefault(key);
            if (!string.Equals(before, after, StringComparison.Ordinal))
            {
                if (!pending)
                    return OutsideReconstruction.Withheld("Ixrovik's own saves do not account for the item's values.");
                changes.Add(Change(key, segment, before, after, facts));
            }
        }

        return new OutsideReconstruction(changes, null);
    }

    private static OutsideFieldChange Change((string Locale, string FieldId) key, int segment, string? before, string? after, IReadOnlyDictionary<string, OutsideFieldFacts> facts)
    {
        var field = facts.GetValueOrDefault(key.FieldId);
        return new OutsideFieldChange
        {
            Locale = key.Locale,
            FieldId = key.FieldId,
            ContractFieldId = field?.ContractFieldId ?? Guid.Empty,
            FieldName = field?.Name ?? key.FieldId,
            FieldType = field?.TypeKey,
            Segment = segment,
            Before = before,
            After = after,
        };
    }

    private sealed class KeyOrder : IComparer<(string, string)>
    {
        public static readonly KeyOrder Instance = new();

        public int Compare((string, string) x, (string, string) y)
        {
            var order = string.CompareOrdinal(x.Item1, y.Item1);
            return order != 0 ? order : string.CompareOrdinal(x.Item2, y.Item2);
        }
    }
}
