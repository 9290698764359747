using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NewtonsoftJsonLinq = Newtonsoft.Json.Linq;
using Newtonsoft.Json.Linq;
using JToken = Newtonsoft.Json.Linq.JToken;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// What one agent conversation knows: the revision every item and layout was last read or
    /// written at, and the hash each field was last read at, so a write can be checked against
    /// what was read. It also remembers the approvals a human gave, so a retried call is not
    /// asked about twice.
    /// </summary>
    public sealed class AgentLedgerConversation
    {
        /// <summary>
        /// Shared by every conversation, so Sequence values from different ledgers can be compared
        /// when one absorbs another.
        /// </summary>
        private static long _sequence;
        /// <summary>
        /// A cap on item and layout records together, not on each kind; approvals are counted
        /// apart.
        /// </summary>
        private readonly int _maxRecords;
        /// <summary>
        /// At most this many approvals; the sixteen most recently carried are kept and the oldest
        /// is dropped first.
        /// </summary>
        internal const int MaxCarriedApprovals = 16;
        private long _lastUsed;
        private readonly object _gate = new object();
        private readonly Dictionary<ContentEditCoordinate, ItemRecord> _items = new Dictionary<ContentEditCoordinate, ItemRecord>();
        private readonly Dictionary<LayoutKey, LayoutRecord> _layouts = new Dictionary<LayoutKey, LayoutRecord>();
        private readonly List<CarriedApproval> _approvals = new List<CarriedApproval>();

        internal AgentLedgerConversation(Guid rootAgentId, int maxRecords)
        {
            RootAgentId = rootAgentId;
            _maxRecords = maxRecords;
        }

        /// <summary>The root agent of the tree whose reads and writes this remembers, so a subagent's
        /// work is the parent's.</summary>
        public Guid RootAgentId { get; }

        /// <summary>When it was last used, to know which to evict first.</summary>
        internal long LastUsed => System.Threading.Interlocked.Read(ref _lastUsed);

        /// <summary>Marks it used, so eviction drops what has gone quiet rather than what was started
        /// longest ago.</summary>
        internal void Touch(long tick) => System.Threading.Interlocked.Exchange(ref _lastUsed, tick);

        /// <summary>
        /// Strictly increasing across the process, so a record stamped later always has the larger
        /// Sequence, even one made in a subagent's ledger.
        /// </summary>
        private static long Next() => System.Threading.Interlocked.Increment(ref _sequence);

        /// <summary>Records the revision, field hashes, name and place a read of an item returned.</summary>
        public void RecordItemRead(AgentItemRead read)
        {
            if (read == null)
            {
                throw new ArgumentNullException(nameof(read));
            }
            lock (_gate)
            {
                // A record already held is reused, so field bases read earlier and absent from
                // this read are kept.
                if (!_items.TryGetValue(read.Coordinate, out var record))
                {
                    record = new ItemRecord();
                    _items[read.Coordinate] = record;
                }
                // The revision and Sequence are always replaced by the read, even when it is older
                // than a write recorded since.
                record.Revision = read.Revision;
                record.Sequence = Next();
                foreach (var field in read.Fields)
                {
                    record.SetBase(field.Name, field.FieldId, FieldValueHash.Of(field.Value));
                }
                // A read without a name or a parent leaves the ones already known in place rather
                // than clearing them.
                if (read.Name != null)
                {
                    record.Name = read.Name;
                }
                if (read.ParentId.HasValue)
                {
                    record.ParentId = read.ParentId;
                }
                // Trimming after the record is stamped may drop the record just written when the
                // cap is zero or very small.
                Trim();
            }
        }

        public void RecordLayoutRead(AgentLayoutRead read)
        {
            if (read == null)
            {
                throw new ArgumentNullException(nameof(read));
            }
            lock (_gate)
            {
                // A layout read replaces the whole record, placements included, unlike an item
                // read, which merges fields.
                _layouts[new LayoutKey(read.Page, read.Layer)] = new LayoutRecord
                {
                    Revision = read.Revision,
                    Placements = read.Placements.ToList(),
                    Sequence = Next()
                };
                Trim();
            }
        }

        /// <summary>What this conversation last read of an item, so a write made since can be caught
        /// before it is overwritten.</summary>
        public AgentItemExpectation ExpectItem(ContentEditCoordinate coordinate)
        {
            if (coordinate == null)
            {
                return null;
            }
            lock (_gate)
            {
                // A record kept with no revision yields no expectation.
                return _items.TryGetValue(coordinate, out var record) && record.Revision != null
                    ? new AgentItemExpectation(coordinate, record.Revision, record.SnapshotBases(), record.Name, record.ParentId)
                    : null;
            }
        }

        public AgentLayoutExpectation ExpectLayout(ContentEditCoordinate page, string layer)
        {
            if (page == null || string.IsNullOrWhiteSpace(layer))
            {
                return null;
            }
            lock (_gate)
            {
                return _layouts.TryGetValue(new LayoutKey(page, layer), out var record)
                    ? new AgentLayoutExpectation(page, layer, record.Revision, record.Placements.ToList())
                    : null;
            }
        }

        /// <summary>After an item was written, what the writer now knows of it is what it wrote, so
        /// its own next write does not refuse.</summary>
        public void ItemWritten(ContentEditCoordinate coordinate, string fencedOn, string newRevision, IEnumerable<AgentFieldBase> written)
        {
            if (coordinate == null)
            {
                return;
            }
            lock (_gate)
            {
                // A write to an item never read here is not recorded; the ledger only follows what
                // it first learned by a read.
                if (!_items.TryGetValue(coordinate, out var record))
                {
                    return;
                }
                foreach (var field in written ?? Enumerable.Empty<AgentFieldBase>())
                {
                    // A field written without a hash has its base dropped, so the next write of it
                    // cannot be checked against a stale value.
                    if (field.StoredHash == null)
                    {
                        record.RemoveBase(field.Name, field.FieldId);
                    }
                    else
                    {
                        record.SetBase(field.Name, field.FieldId, field.StoredHash);
                    }
                }
                // An empty new revision means the result is unknown, so the whole record is
                // dropped and the item must be read again.
                if (string.IsNullOrWhiteSpace(newRevision))
                {
                    _items.Remove(coordinate);
                }
                else if (fencedOn != null && Same(record.Revision, fencedOn))
                {
                    MoveToken(coordinate, fencedOn, newRevision);
                }
            }
        }

        /// <summary>Follows a revision from before to after without touching the fields.</summary>
        public void RevisionMoved(ContentEditCoordinate coordinate, string before, string after)
        {
            if (coordinate == null || string.IsNullOrWhiteSpace(before) || string.IsNullOrWhiteSpace(after))
            {
                return;
            }
            lock (_gate)
            {
                MoveToken(coordinate, before, after);
            }
        }

        public void LayoutWritten(ContentEditCoordinate page, string layer, string fencedOn, string newRevision, Action<IList<AgentPlacementRead>> change)
        {
            if (page == null || string.IsNullOrWhiteSpace(layer))
            {
                return;
            }
            lock (_gate)
            {
                var key = new LayoutKey(page, layer);
                if (!_layouts.TryGetValue(key, out var record))
                {
                    return;
                }
                // As with items, an unknown new revision drops the record rather than guessing.
                if (string.IsNullOrWhiteSpace(newRevision))
                {
                    _layouts.Remove(key);
                    return;
                }
                // The callback edits the held placements in place, under the lock, before the
                // revision moves.
                change?.Invoke(record.Placements);
                record.Sequence = Next();
                // An item and the layouts of its page share one revision, so moving it moves both.
                if (fencedOn != null && Same(record.Revision, fencedOn))
                {
                    MoveToken(page, fencedOn, newRevision);
                }
            }
        }

        /// <summary>The item is gone, so nothing read of it may be claimed at it again.</summary>
        public void Forget(ContentEditCoordinate coordinate)
        {
            if (coordinate == null)
            {
                return;
            }
            lock (_gate)
            {
                _items.Remove(coordinate);
                // The layouts of a removed page go with it; layouts elsewhere that place it are
                // kept.
                foreach (var key in _layouts.Keys.Where(key => key.Page.Equals(coordinate)).ToList())
                {
                    _layouts.Remove(key);
                }
            }
        }

        /// <summary>A create or a move changed the item's name or place, so what the ledger holds of
        /// it follows.</summary>
        public void PlaceWritten(ContentEditCoordinate coordinate, string name, Guid? parentId)
        {
            if (coordinate == null)
            {
                return;
            }
            lock (_gate)
            {
                if (!_items.TryGetValue(coordinate, out var record))
                {
                    return;
                }
                if (name != null)
                {
                    record.Name = name;
                }
                if (parentId.HasValue)
                {
                    record.ParentId = parentId;
                }
            }
        }

        /// <summary>
        /// Only records still at before are moved, so a revision already moved by another write is
        /// never moved twice or backwards.
        /// </summary>
        private void MoveToken(ContentEditCoordinate coordinate, string before, string after)
        {
            if (_items.TryGetValue(coordinate, out var record) && Same(record.Revision, before))
            {
                record.Revision = after;
                record.Sequence = Next();
            }
            // Every layer of the page at the old revision follows, since they share the item's
            // revision.
            foreach (var pair in _layouts.Where(pair => pair.Key.Page.Equals(coordinate)))
            {
                if (Same(pair.Value.Revision, before))
                {
                    pair.Value.Revision = after;
                    pair.Value.Sequence = Next();
                }
            }
        }

        /// <summary>
        /// Null never equals anything, null included, so an unknown revision never counts as a
        /// match.
        /// </summary>
        private static bool Same(string left, string right) => left != null && right != null
                                                               && string.Equals(left, right, StringComparison.Ordinal);

        /// <summary>
        /// Remembers an approval a human made for a mutating call, so the retry of that same call
        /// does not ask again. It matches on the tool and its arguments; an earlier approval of the
        /// same call is replaced, and only the latest <see cref="MaxCarriedApprovals"/> are kept.
        /// </summary>
        public void CarryApproval(string tool, string arguments, string approvedBy)
        {
            if (string.IsNullOrWhiteSpace(tool) || string.IsNullOrWhiteSpace(approvedBy))
            {
                return;
            }
            lock (_gate)
            {
                // Removing the earlier match first keeps one entry per call, so a fresh approval
                // also moves to the newest end.
                _approvals.RemoveAll(carried => carried.Matches(tool, arguments));
                _approvals.Add(new CarriedApproval(tool, arguments, approvedBy));
                if (_approvals.Count > MaxCarriedApprovals)
                {
                    // Only one is ever added at a time, so removing one from the front is enough
                    // to stay at the cap.
                    _approvals.RemoveAt(0);
                }
            }
        }

        /// <summary>Who approved the call, without taking the approval.</summary>
        public string ApprovalCarriedFor(string tool, string arguments)
        {
            lock (_gate)
            {
                return _approvals.FirstOrDefault(carried => carried.Matches(tool, arguments))?.ApprovedBy;
            }
        }

        /// <summary>
        /// Removes the approval, so it covers one retry and no more.
        /// </summary>
        public string TakeCarriedApproval(string tool, string arguments)
        {
            lock (_gate)
            {
                var carried = _approvals.FirstOrDefault(candidate => candidate.Matches(tool, arguments));
                if (carried == null)
                {
                    return null;
                }
                _approvals.Remove(carried);
                return carried.ApprovedBy;
            }
        }

        /// <summary>Folds in what a subagent's ledger learned: its reads, where recorded later than
        /// what this one knew, and the approvals it carried.</summary>
        internal void Absorb(AgentLedgerConversation other)
        {
            // Absorbing itself would take both locks on one object and gain nothing.
            if (other == null || ReferenceEquals(other, this))
            {
                return;
            }
            List<CarriedApproval> approvals;
            List<KeyValuePair<ContentEditCoordinate, ItemRecord>> items;
            List<KeyValuePair<LayoutKey, LayoutRecord>> layouts;
            // The other ledger is copied under its own lock and released before this lock is
            // taken, so the two locks are never held at once and two ledgers absorbing each other
            // cannot deadlock.
            lock (other._gate)
            {
                // Records are copied so the two ledgers never share a mutable record afterwards.
                items = other._items.Select(pair => new KeyValuePair<ContentEditCoordinate, ItemRecord>(pair.Key, pair.Value.Copy())).ToList();
                layouts = other._layouts.Select(pair => new KeyValuePair<LayoutKey, LayoutRecord>(pair.Key, pair.Value.Copy())).ToList();
                approvals = other._approvals.ToList();
            }
            lock (_gate)
            {
                foreach (var pair in items)
                {
                    // The record made later wins.
                    if (!_items.TryGetValue(pair.Key, out var known) || known.Sequence < pair.Value.Sequence)
                    {
                        _items[pair.Key] = pair.Value;
                    }
                }
                foreach (var pair in layouts)
                {
                    // Layouts follow the same rule: the later Sequence wins.
                    if (!_layouts.TryGetValue(pair.Key, out var known) || known.Sequence < pair.Value.Sequence)
                    {
                        _layouts[pair.Key] = pair.Value;
                    }
                }
                foreach (var carried in approvals)
                {
                    // An approval already carried here is kept over the subagent's, and the added
                    // ones are not held to MaxCarriedApprovals.
                    if (!_approvals.Any(existing => existing.Matches(carried.Tool, carried.Arguments)))
                    {
                        _approvals.Add(carried);
                    }
                }
                Trim();
            }
        }

        private void Trim()
        {
            // Example: with a cap of 100, 90 items and 15 layouts give 5 over, so the 5 oldest
            // items are dropped and no layouts.
            var over = (_items.Count + _layouts.Count) - _maxRecords;
            if (over <= 0)
            {
                return;
            }
            // Items go first, oldest by Sequence; layouts are trimmed only for whatever the items
            // could not cover.
            foreach (var coordinate in _items.OrderBy(pair => pair.Value.Sequence).Take(Math.Min(over, _items.Count)).Select(pair => pair.Key).ToList())
            {
                _items.Remove(coordinate);
                over--;
            }
            foreach (var key in _layouts.OrderBy(pair => pair.Value.Sequence).Take(Math.Max(0, over)).Select(pair => pair.Key).ToList())
            {
                _layouts.Remove(key);
            }
        }

        /// <summary>What a human approved, remembered only so a retry does not ask twice. The
        /// arguments are kept whole, so two different calls never look the same.</summary>
        private sealed class CarriedApproval
        {
            private readonly JToken _parsed;

            public CarriedApproval(string tool, string arguments, string approvedBy)
            {
                Tool = tool;
                // Null arguments are kept as empty text, so a call without arguments matches only
                // another without them.
                Arguments = arguments ?? string.Empty;
                ApprovedBy = approvedBy;
                // Parsed once here; unparsable text leaves null, and such an approval then matches
                // only on the exact text.
                _parsed = Parse(Arguments);
            }

            public string Tool { get; }

            public string Arguments { get; }

            public string ApprovedBy { get; }

            /// <summary>The same tool and the same arguments, either as the same text or, where both
            /// parse as JSON, as equal JSON.</summary>
            public bool Matches(string tool, string arguments)
            {
                if (!string.Equals(Tool, tool, StringComparison.Ordinal))
                {
                    return false;
                }
                var other = arguments ?? string.Empty;
                if (string.Equals(Arguments, other, StringComparison.Ordinal))
                {
                    return true;
                }
                // Arguments may come back reformatted; they are compared as JSON only where both parse.
                var parsed = Parse(other);
                // Example: {"a":1,"b":2} matches { "b": 2, "a": 1 }, because JSON objects compare
                // by property rather than by order.
                return _parsed != null && parsed != null && JToken.DeepEquals(_parsed, parsed);
            }

            private static JToken Parse(string text)
            {
                try
                {
                    // Blank text is not parsed, so two blank arguments match only by text.
                    return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    return null;
                }
            }
        }

        private readonly struct LayoutKey : IEquatable<LayoutKey>
        {
            public LayoutKey(ContentEditCoordinate page, string layer)
            {
                Page = page;
                Layer = layer;
            }

            public ContentEditCoordinate Page { get; }

            public string Layer { get; }

            public bool Equals(LayoutKey other)
                => Page.Equals(other.Page) && string.Equals(Layer, other.Layer, StringComparison.Ordinal);

            public override bool Equals(object obj) => obj is LayoutKey other && Equals(other);

            /// <summary>
            /// The multiplier mixes the page into the hash, so the same layer on different pages
            /// seldom collides.
            /// </summary>
            public override int GetHashCode() => Page.GetHashCode() * 397 ^ StringComparer.Ordinal.GetHashCode(Layer);
        }

        /// <summary>One item read: the revision the store held and the hash each field was last read
        /// at, by name and by key.</summary>
        private sealed class ItemRecord
        {
            public string Revision;
            public long Sequence;
            /// <summary>
            /// Names compare without case, so a field read as Title and written as title share one
            /// base.
            /// </summary>
            public Dictionary<string, string> BasesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<Guid, string> BasesById = new Dictionary<Guid, string>();
            public string Name;
            public Guid? ParentId;

            public void SetBase(string name, Guid? fieldId, string hash)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // A field named both ways is held under both, so it can later be found by
                    // either.
                    BasesByName[name] = hash;
                }
                // The empty Guid is no key, so it is never stored.
                if (fieldId.HasValue && fieldId.Value != Guid.Empty)
                {
                    BasesById[fieldId.Value] = hash;
                }
            }

            /// <summary>Drops a field's base, as if it had never been read.</summary>
            public void RemoveBase(string name, Guid? fieldId)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    BasesByName.Remove(name);
                }
                if (fieldId.HasValue && fieldId.Value != Guid.Empty)
                {
                    BasesById.Remove(fieldId.Value);
                }
            }

            public AgentFieldBases SnapshotBases() => new AgentFieldBases(
                new Dictionary<string, string>(BasesByName, StringComparer.OrdinalIgnoreCase),
                new Dictionary<Guid, string>(BasesById));

            public ItemRecord Copy() => new ItemRecord
            {
                Revision = Revision,
                Sequence = Sequence,
                Name = Name,
                ParentId = ParentId,
                BasesByName = new Dictionary<string, string>(BasesByName, StringComparer.OrdinalIgnoreCase),
                BasesById = new Dictionary<Guid, string>(BasesById)
            };
        }

        private sealed class LayoutRecord
        {
            public string Revision = string.Empty;
            public List<AgentPlacementRead> Placements = new List<AgentPlacementRead>();
            public long Sequence;

            public LayoutRecord Copy() => new LayoutRecord
            {
                Revision = Revision,
                Sequence = Sequence,
                Placements = Placements.ToList()
            };
        }
    }
}
