/*
 * Validates and holds one read composition: the slots a page's components sit in, at one fixed
 * content reference, either editable under a revision token or read-only with a stated reason. The
 * constructor copies and checks the slots, then RequireOwnersPlacedHere confirms that every owner
 * chain ends at a slot with no owner. A built view therefore never names an owner it does not
 * hold, and never loops. Slot and Placements read the stored list in the order it was given.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixrovik.Content.Contracts
{
    // Where a page's components come from: what a structural owner declares,
    // or what the editor gathered into a view.
    public sealed class CompositionView
    {
        public CompositionView(
            ContentRef reference,
            IEnumerable<CompositionSlot> slots,
            RevisionToken? revision = null,
            string? readOnlyReason = null,
            string? layer = null)
        {
            Reference = reference ?? throw new ArgumentNullException(nameof(reference));
            if (reference.IsMoving)
            {
                throw new ArgumentException(
                    "A composition view answers the exact coordinate it read.", nameof(reference));
            }

            if (slots == null)
            {
                throw new ArgumentNullException(nameof(slots));
            }

            // The caller's sequence is enumerated once here, and the view keeps this copy, so
            // later changes to that sequence never reach Slots.
            var viewSlots = slots.ToList();
            if (viewSlots.Any(slot => slot == null))
            {
                throw new ArgumentException("A slot cannot be null.", nameof(slots));
            }

            // Ownership is checked before the revision and layer rules, so a view that breaks both
            // reports the owner error.
            RequireOwnersPlacedHere(viewSlots);
            Slots = viewSlots.AsReadOnly();
            // Exactly one of revision and readOnlyReason is given. With no revision, a non-blank
            // reason is required. With a revision, the reason must be null, so even an empty
            // string is refused.
            if (revision == null && string.IsNullOrWhiteSpace(readOnlyReason))
            {
                throw new ArgumentException(
                    "A composition with no expectation explains why it cannot be changed.",
                    nameof(readOnlyReason));
            }

            if (revision != null && readOnlyReason != null)
            {
                throw new ArgumentException(
                    "A read-only composition carries no expectation.", nameof(readOnlyReason));
            }

            if (layer != null && string.IsNullOrWhiteSpace(layer))
            {
                throw new ArgumentException("A layer cannot be blank; omit it instead.", nameof(layer));
            }

            Revision = revision;
            ReadOnlyReason = readOnlyReason;
            Layer = layer;
        }

        public ContentRef Reference { get; }

        public IReadOnlyList<CompositionSlot> Slots { get; }

        public RevisionToken? Revision { get; }

        public string? ReadOnlyReason { get; }

        /// <summary>
        /// Editability follows from the revision alone, and ReadOnlyReason is then null, because
        /// the constructor never keeps both.
        /// </summary>
        public bool CanEdit => Revision != null;

        public string? Layer { get; }

        /// <summary>
        /// Keys match ignoring case. Slot keys are not checked for uniqueness, so the first
        /// matching slot in list order wins, and null comes back when none matches.
        /// </summary>
        public CompositionSlot? Slot(string key)
        {
            return Slots.FirstOrDefault(slot => string.Equals(slot.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Flattens components slot by slot in list order, so a component held by two slots appears
        /// twice.
        /// </summary>
        public IEnumerable<PlacedComponent> Placements => Slots.SelectMany(slot => slot.Components);

        // Every owner a slot names is a placement of this same view, and no
        // slot belongs, through its owners, to a component it holds itself.
        private static void RequireOwnersPlacedHere(IReadOnlyList<CompositionSlot> slots)
        {
            // Maps each instance key, ignoring case, to the first slot that holds it; the same key
            // placed again in a later slot keeps its first slot.
            var slotOfPlacement = new Dictionary<string, CompositionSlot>(StringComparer.OrdinalIgnoreCase);
            foreach (var slot in slots)
            {
                foreach (var component in slot.Components)
                {
                    if (!slotOfPlacement.ContainsKey(component.InstanceKey))
                    {
                        slotOfPlacement[component.InstanceKey] = slot;
                    }
                }
            }

            foreach (var slot in slots)
            {
                // Walks up from each slot through its owners until a slot has no owner. Example:
                // slot A has no owner and holds c1, and slot B is owned by c1; B's walk visits B,
                // then A, then stops. If B were owned by c2 while B itself holds c2, B is added,
                // c2 maps back to B, and the second Add fails. The set compares slots by
                // reference, since CompositionSlot defines no equality of its own.
                var visited = new HashSet<CompositionSlot>();
                var current = slot;
                while (current.OwnerInstanceKey != null)
                {
                    if (!slotOfPlacement.ContainsKey(current.OwnerInstanceKey))
                    {
                        throw new ArgumentException(
                            "A slot's owner is a placement of the same view; '" + current.Key
                            + "' names one it does not hold.",
                            nameof(slots));
                    }

                    // The unknown-owner check runs first, so an owner missing from the map is
                    // reported even when the chain also loops.
                    if (!visited.Add(current))
                    {
                        throw new ArgumentException(
                            "A slot cannot belong, directly or through other slots, to a component it holds ('"
                            + slot.Key + "').",
                            nameof(slots));
                    }

                    current = slotOfPlacement[current.OwnerInstanceKey];
                }
            }
        }
    }
}
