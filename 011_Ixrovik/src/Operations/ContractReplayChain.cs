using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Links the revision a <b>restoring</b> save produced back to the revision the session was
    /// <b>restored</b> to, so a save carrying that restored base is checked against the produced one.
    /// Also remembers each session's own ancestor steps per item. Links and steps are bounded by a
    /// capacity and expire after the lifetime.
    /// </summary>
    public sealed class ContractReplayChain
    {
        /// <summary>
        /// Capacity bounds both the link map and the number of items with own steps; each is
        /// evicted oldest-first on its own queue.
        /// </summary>
        private readonly int _capacity;
        private readonly System.TimeSpan _lifetime;
        private readonly System.Func<System.DateTime> _clock;
        private readonly IOwnStepHistory _history;
        /// <summary>
        /// At most this many steps are kept for one item across all sessions; the oldest step is
        /// removed first.
        /// </summary>
        private const int OwnStepsPerItem = 64;
        /// <summary>
        /// Upper bound on how many steps a walk back from the target revision may take before it
        /// gives up.
        /// </summary>
        private const int OwnStepHops = 32;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Link> _links = new Dictionary<string, Link>(System.StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of link keys. Overwriting an existing key does not requeue it, so a
        /// refreshed link is still evicted in its first-recorded position.
        /// </summary>
        private readonly Queue<string> _order = new Queue<string>();
        // Per-session ancestor steps, keyed by item without the revision. The oldest step of an item
        // is discarded first beyond the per-item cap; the oldest item goes first beyond the capacity.
        private readonly Dictionary<ItemKey, List<OwnStep>> _ownSteps = new Dictionary<ItemKey, List<OwnStep>>();
        private readonly Queue<ItemKey> _ownStepOrder = new Queue<ItemKey>();

        public ContractReplayChain(
            int capacity = 4096,
            System.TimeSpan? lifetime = null,
            System.Func<System.DateTime> clock = null,
            IOwnStepHistory history = null)
        {
            // A zero or negative capacity would make every record evict itself at once.
            if (capacity <= 0) throw new System.ArgumentOutOfRangeException("capacity");
            _capacity = capacity;
            _lifetime = lifetime ?? System.TimeSpan.FromHours(8);
            _clock = clock ?? (() => System.DateTime.UtcNow);
            _history = history;
        }

        /// <summary>
        /// The chain's clock, for a caller stamping against the same source this chain checks ages with.
        /// </summary>
        internal System.DateTime Now => _clock();

        public int Count { get { lock (_gate) return _links.Count; } }

        /// <summary>
        /// Records that a restoring save against <paramref name="reference"/> produced
        /// <paramref name="produced"/>, and which revision the session had been restored to.
        /// A link without <paramref name="restoredTo"/> never answers an expectation.
        /// </summary>
        public void Record(ContentRef reference, RevisionToken produced, RevisionToken restoredTo = null)
        {
            // A record without a reference or a produced revision is silently ignored rather than
            // rejected.
            if (reference == null || produced == null) return;
            var link = new Link(produced, _clock(), restoredTo);
            lock (_gate)
            {
                var key = KeyOf(reference);
                // Enqueue only new keys so the order queue holds each key once and its count
                // matches the map.
                if (!_links.ContainsKey(key)) _order.Enqueue(key);
                _links[key] = link;
                // Dequeue and remove together; with capacity 4096, the 4097th distinct key drops
                // the first one recorded.
                while (_order.Count > _capacity) { var dropped = _order.Dequeue(); _links.Remove(dropped); }
            }
        }

        /// <summary>
        /// The revision a save against <paramref name="reference"/> should be checked against: the
        /// recorded <i>produced</i> one when a live link was restored to exactly <paramref name="issued"/>,
        /// otherwise <paramref name="issued"/> unchanged. An expired link is dropped.
        /// </summary>
        public RevisionToken Expectation(ContentRef reference, RevisionToken issued)
        {
            // A null issued revision cannot be answered, because the fallback result is issued
            // itself.
            if (issued == null) throw new System.ArgumentNullException("issued");
            if (reference == null) return issued;
            lock (_gate)
            {
                var key = KeyOf(reference);
                Link link;
                if (!_links.TryGetValue(key, out link)) return issued;
                // Expiry is checked lazily here. An expired link is removed but its key stays in
                // the order queue until eviction reaches it.
                if (_clock() - link.AtUtc > _lifetime) { _links.Remove(key); return issued; }
                // Ordinal comparison: revision values must match exactly, including case.
                return link.RestoredTo != null
                    && string.Equals(link.RestoredTo.Value, issued.Value, System.StringComparison.Ordinal)
                    ? link.Produced
                    : issued;
            }
        }

        /// <summary>
        /// Records that <paramref name="session"/> wrote the item from <paramref name="before"/>
        /// to <paramref name="after"/> — an ancestor step of its own.
        /// </summary>
        public void RecordOwnStep(ContentRef owner, RevisionToken before, RevisionToken after, System.Guid session)
        {
            // An empty session id is refused, because walks are filtered by session and an empty
            // one would match nothing useful.
            if (owner == null || before == null || after == null || session == System.Guid.Empty) return;
            var step = new OwnStep(before.Value, after.Value, session, _clock());
            lock (_gate)
            {
                // Steps are keyed by store, item and locale only, so steps across all revisions
                // and sessions of one item share a list.
                var itemKey = ItemKeyOf(owner);
                List<OwnStep> steps;
                if (!_ownSteps.TryGetValue(itemKey, out steps))
                {
                    steps = new List<OwnStep>();
                    _ownSteps[itemKey] = steps;
                    _ownStepOrder.Enqueue(itemKey);
                }
                steps.Add(step);
                // Trims after adding: the list never holds more than 64 entries, so with 65 steps
                // the very first is lost.
                if (steps.Count > OwnStepsPerItem) steps.RemoveAt(0);
                while (_ownStepOrder.Count > _capacity) _ownSteps.Remove(_ownStepOrder.Dequeue());
            }
        }

        /// <summary>
        /// Whether <paramref name="session"/>'s own recorded steps lead from <paramref name="from"/>
        /// to <paramref name="to"/>, walking back from <paramref name="to"/> (bounded by
        /// <see cref="OwnStepHops"/> and the step lifetime). The durable history is consulted when
        /// the steps held in memory do not suffice.
        /// </summary>
        public bool LeadsByOwnSteps(ContentRef item, string from, string to, System.Guid session)
        {
            // Blank revisions or an empty session can never lead anywhere, so they answer false
            // without locking.
            if (item == null || string.IsNullOrWhiteSpace(from)
                || string.IsNullOrWhiteSpace(to) || session == System.Guid.Empty) return false;
            var itemKey = ItemKeyOf(item);
            var now = _clock();
            List<OwnStep> steps;
            lock (_gate)
            {
                // Copy under the lock so the walk and the durable merge run without holding the
                // gate or mutating shared state.
                steps = _ownSteps.TryGetValue(itemKey, out var recorded)
                    ? new List<OwnStep>(recorded) : new List<OwnStep>();
            }
            if (Leads(steps, from, to, session, now)) return true;
            if (_history == null) return false;
            IReadOnlyList<HistoryOwnStep> durable;
            // A failing durable history counts as no proof, not as an error.
            try { durable = _history.OwnStepsOf(session); }
            catch (System.Exception) { return false; }
            var addedDurable = false;
            foreach (var step in durable)
            {
                // Durable entries must match this session and this exact item key, including
                // lowercased locale, or they are skipped.
                if (step == null || step.Session != session || string.IsNullOrWhiteSpace(step.Before)
                    || string.IsNullOrWhiteSpace(step.After)
                    || string.IsNullOrWhiteSpace(step.StoreId) || string.IsNullOrWhiteSpace(step.Locale)
                    || !itemKey.Equals(new ItemKey(step.StoreId, step.ItemId, step.Locale))) continue;
                steps.Add(new OwnStep(step.Before, step.After, step.Session, step.AtUtc));
                addedDurable = true;
            }
            // A second walk only happens if the durable history added something, since otherwise
            // it would repeat the failed first walk.
            return addedDurable && Leads(steps, from, to, session, now);
        }

        private bool Leads(IReadOnlyList<OwnStep> steps, string from, string to, System.Guid session, System.DateTime now)
        {
            // Walks backwards: start at the target and follow each step's Before until it equals
            // from.
            var pointer = to;
            for (var hop = 0; hop < OwnStepHops; hop++)
            {
                OwnStep next = null;
                // Newest match wins inside the per-step lifetime: an expired confirmation must not
                // outvote a fresh one, and the scan stops at the first fresh match going backwards.
                for (var index = steps.Count - 1; index >= 0; index--)
                {
                    var candidate = steps[index];
                    // Both session and the same lifetime used for links filter candidates; older
                    // steps stay in the list but are ignored.
                    if (candidate.Session != session || now - candidate.AtUtc > _lifetime) continue;
                    if (!string.Equals(candidate.After, pointer, System.StringComparison.Ordinal)) continue;
                    next = candidate;
                    break;
                }
                if (next == null) return false;
                // A step whose Before equals from ends the walk successfully, so from == to needs
                // at least one step back to itself.
                if (string.Equals(next.Before, from, System.StringComparison.Ordinal)) return true;
                pointer = next.Before;
            }
            return false;
        }

        private static ItemKey ItemKeyOf(ContentRef reference) =>
            new ItemKey(reference.StoreId, reference.ItemId, reference.Locale);

        /// <summary>
        /// Link keys include the revision, unlike ItemKey. The unit separator keeps parts from
        /// running together.
        /// </summary>
        private static string KeyOf(ContentRef reference) =>
            reference.StoreId + "\x1F" + reference.ItemId.ToString("D") + "\x1F" + reference.Locale
            + "\x1F" + reference.Version.Value;

        private sealed class Link
        {
            public Link(RevisionToken produced, System.DateTime atUtc, RevisionToken restoredTo)
            { Produced = produced; AtUtc = atUtc; RestoredTo = restoredTo; }
            public RevisionToken Produced { get; }
            public RevisionToken RestoredTo { get; }
            public System.DateTime AtUtc { get; }
        }

        /// <summary>One recorded step; revisions are kept as their textual values.</summary>
        private sealed class OwnStep
        {
            public OwnStep(string before, string after, System.Guid session, System.DateTime atUtc)
            { Before = before; After = after; Session = session; AtUtc = atUtc; }
            public string Before { get; }
            public string After { get; }
            public System.Guid Session { get; }
            public System.DateTime AtUtc { get; }
        }

        private readonly struct ItemKey : System.IEquatable<ItemKey>
        {
            public ItemKey(string storeId, System.Guid itemId, string locale)
            { StoreId = storeId; ItemId = itemId;
                // Locale is lowercased so locales differing only in case share one step list; a
                // null locale throws here.
                Locale = locale.ToLowerInvariant(); }
            public string StoreId { get; }
            public System.Guid ItemId { get; }
            public string Locale { get; }
            public bool Equals(ItemKey other) => System.StringComparer.Ordinal.Equals(StoreId, other.StoreId)
                && ItemId == other.ItemId && System.StringComparer.Ordinal.Equals(Locale, other.Locale);
            public override bool Equals(object obj) => obj is ItemKey other && Equals(other);
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = System.StringComparer.Ordinal.GetHashCode(StoreId);
                    // 397 is a common odd multiplier for combining hashes; unchecked lets the
                    // products wrap instead of throwing.
                    hash = hash * 397 ^ ItemId.GetHashCode();
                    return hash * 397 ^ System.StringComparer.Ordinal.GetHashCode(Locale);
                }
            }
        }
    }
}
