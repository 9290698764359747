using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    /// <summary>
    /// What one confirmation CONSENT covers (content-run-protocol.md, Request-Time
    /// Content State): a consent acknowledges a conflict on the EXACT component
    /// and kind the refusal named, and nothing else - not a sibling component of the
    /// same kind, and never another kind on the same component.
    /// </summary>
    public static class DiscardConsents
    {
        /// <summary>True when the two changes name the same component and kind.</summary>
        public static bool Same(DiscardedChange a, DiscardedChange b)
        {
            return a != null && b != null
                && a.Kind == b.Kind
                && CompositionRead.SameComponent(a.ComponentId.Trim(), b.ComponentId.Trim())
                // the observed state counts: consent for a wrong version of the
                // change never authorizes - a discard re-presents on that state
                && string.Equals(a.State ?? string.Empty, b.State ?? string.Empty, System.StringComparison.Ordinal);
        }

        /// <summary>True when the consent acknowledges a change: the same component AND kind.</summary>
        public static bool Covers(this DiscardConsent consent, IEnumerable<DiscardedChange> changes)
        {
            // An empty changes list is always covered by any non-null consent, because All is true
            // on an empty sequence.
            return consent != null && changes.All(change =>
                consent.Changes.Any(named => Same(named, change)));
        }

        /// <summary>True when the consent carries the CONTENT of this component - the fence the maker used to record their undo.</summary>
        public static bool CoversContentOf(this DiscardConsent consent, string componentId)
        {
            return consent != null && consent.Changes.Any(named => Same(named,
                new DiscardedChange(DiscardedChangeKind.ContentChanged, componentId, null)));
        }
    }
}
