using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One read of a page's layout: the layer, its revision and the placements it held.
    /// </summary>
    public sealed class AgentLayoutExpectation
    {
        /// <summary>
        /// Built only inside this assembly; the list is held as given, so its order is the order
        /// AnchorFor counts siblings in.
        /// </summary>
        internal AgentLayoutExpectation(
            ContentEditCoordinate page,
            string layer,
            string revision,
            IReadOnlyList<AgentPlacementRead> placements)
        {
            Page = page;
            Layer = layer;
            Revision = revision;
            Placements = placements;
        }

        public ContentEditCoordinate Page { get; }

        /// <summary>
        /// The layer whose arrangement this draws on.
        /// </summary>
        public string Layer { get; }

        /// <summary>
        /// The revision of that layer as last read.
        /// </summary>
        public string Revision { get; }

        public IReadOnlyList<AgentPlacementRead> Placements { get; }

        /// <summary>
        /// The remembered placement with this id, or <see langword="null"/> when the read did not
        /// name one.
        /// </summary>
        public AgentPlacementRead Placement(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // Ids match case-sensitively unless both parse as GUIDs, so braced and bare forms of
            // one GUID name the same placement.
            return Placements.FirstOrDefault(placement => SameKey(placement.Id, id));
        }

        /// <summary>
        /// The placement an insert at <paramref name="index"/> in <paramref name="slot"/> goes
        /// after: the one at the index before it, none at the very front, and the last one when
        /// the index is out of range. The placement being moved is left out of that count.
        /// </summary>
        public string AnchorFor(string slot, int index, string moving = null)
        {
            // Siblings keep the order of the read; the moving placement is dropped first so moving
            // one later in its own slot does not count itself. Example: slot holds A, B, C and B
            // moves to index 2; siblings are A, C and the anchor is C.
            var siblings = Placements
                .Where(placement => string.Equals(placement.Slot, slot, StringComparison.Ordinal)
                    && (moving is null || !SameKey(placement.Id, moving)))
                .ToList();
            if (siblings.Count == 0 || index == 0)
            {
                return null;
            }

            // A negative or too-large index means append: the anchor is the last sibling.
            if (index < 0 || index >= siblings.Count)
            {
                return siblings[siblings.Count - 1].Id;
            }

            return siblings[index - 1].Id;
        }

        internal static bool SameKey(string left, string right)
        {
            // GUID text differs in case and braces across sources; comparing parsed values keeps
            // one id equal to itself in every spelling.
            if (Guid.TryParse(left, out var leftGuid) && Guid.TryParse(right, out var rightGuid))
            {
                return leftGuid == rightGuid;
            }

            return string.Equals(left, right, StringComparison.Ordinal);
        }
    }
}
