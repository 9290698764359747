using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    // Request facts attached to one descriptor edition that was delivered to a client.
    public sealed class ContractRouteBinding
    {
        /// <summary>
        /// Reference, revision, route and decision are required; the item name and layer are
        /// optional.
        /// </summary>
        public ContractRouteBinding(ContentRef reference, RevisionToken revision, EditingRouteMarker route, EditingRouteDecision decision, DateTime boundUtc, string itemName = null, string layer = null)
        {
            Reference = reference ?? throw new ArgumentNullException("reference");
            Revision = revision ?? throw new ArgumentNullException("revision");
            Route = route ?? throw new ArgumentNullException("route");
            Decision = decision ?? throw new ArgumentNullException("decision");
            BoundUtc = boundUtc;
            // A blank item name is stored as null so callers test for a single "no name" value.
            ItemName = string.IsNullOrWhiteSpace(itemName) ? null : itemName;
            Layer = layer;
        }
        /// <summary>Composition layer; null for field bindings.</summary>
        public string Layer { get; }
        public ContentRef Reference { get; }
        public RevisionToken Revision { get; }
        public EditingRouteMarker Route { get; }
        public EditingRouteDecision Decision { get; }
        public DateTime BoundUtc { get; }
        /// <summary>The item name the caller supplied when binding; null when none was given.</summary>
        public string ItemName { get; }
    }

    /// <summary>
    /// In-memory map of the route fact stamped on a delivered view to the service's decision for it,
    /// keyed by exact item edition and bounded by a capacity and a lifetime.
    /// </summary>
    public sealed class ContractRouteBindings
    {
        private readonly int _capacity;
        private readonly TimeSpan _lifetime;
        private readonly Func<DateTime> _clock;
        private readonly object _gate = new object();
        private readonly Dictionary<string, ContractRouteBinding> _bindings = new Dictionary<string, ContractRouteBinding>(StringComparer.Ordinal);
        private readonly Queue<string> _order = new Queue<string>();
        /// <summary>
        /// Scope prefixes keep field and composition bindings for the same edition under distinct
        /// keys.
        /// </summary>
        private const string FieldScope = "f";
        private const string CompositionScope = "c";

        public ContractRouteBindings(int capacity = 4096, TimeSpan? lifetime = null, Func<DateTime> clock = null)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException("capacity");
            _capacity = capacity;
            _lifetime = lifetime ?? TimeSpan.FromHours(8);
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public int Count { get { lock (_gate) return _bindings.Count; } }

        /// <summary>
        /// Binds <paramref name="view"/> to <paramref name="decision"/>, keeping <paramref name="itemName"/>
        /// on the binding. Returns null when the view carries no revision to key on.
        /// </summary>
        public ContractRouteBinding Bind(EditingView view, EditingRouteDecision decision, string itemName = null)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (decision == null) throw new ArgumentNullException("decision");
            // Bindings are keyed by revision, so a view without one cannot be found later and is
            // not stored.
            if (view.Revision == null) return null;
            var binding = new ContractRouteBinding(view.Reference, view.Revision, view.Route, decision, _clock(), itemName);
            // Rebinding the same edition in the same scope replaces the earlier binding but keeps
            // its eviction position.
            Record(KeyOf(view.Reference, view.Revision, FieldScope), binding);
            return binding;
        }

        /// <summary>
        /// Binds a composition save: its route is a contract route minted for the layer, keyed by page
        /// and revision in the composition scope. Returns null when there is no revision to key on.
        /// </summary>
        public ContractRouteBinding BindComposition(ContentRef page, RevisionToken revision, string layer, EditingRouteDecision decision, string backendId)
        {
            if (page == null) throw new ArgumentNullException("page");
            if (decision == null) throw new ArgumentNullException("decision");
            if (revision == null) return null;
            // A null layer falls back to "default" in the minted route, while the binding keeps
            // the null layer.
            var route = EditingRouteMarker.ForContract(backendId, "c:" + (layer ?? "default"));
            var binding = new ContractRouteBinding(page, revision, route, decision, _clock(), null, layer);
            Record(KeyOf(page, revision, CompositionScope), binding);
            return binding;
        }

        /// <summary>The binding recorded for this exact field editing view, or null if unknown or expired.</summary>
        public ContractRouteBinding Find(ContentRef reference, RevisionToken revision) => Find(reference, revision, FieldScope);

        /// <summary>The binding recorded for this exact composition save, or null if unknown or expired.</summary>
        public ContractRouteBinding FindComposition(ContentRef reference, RevisionToken revision) => Find(reference, revision, CompositionScope);

        private ContractRouteBinding Find(ContentRef reference, RevisionToken revision, string scope)
        {
            if (reference == null || revision == null) return null;
            var key = KeyOf(reference, revision, scope);
            lock (_gate)
            {
                ContractRouteBinding binding;
                if (!_bindings.TryGetValue(key, out binding)) return null;
                // Expiry is lazy: a stale binding is removed when looked up, and its key stays
                // queued until eviction reaches it.
                if (_clock() - binding.BoundUtc > _lifetime) { _bindings.Remove(key); return null; }
                return binding;
            }
        }

        /// <summary>Drops both route scopes for one exact edition.</summary>
        public void Release(ContentRef reference, RevisionToken revision)
        {
            if (reference == null || revision == null) return;
            // Release removes map entries only; their keys stay in the order queue and are
            // dequeued harmlessly later.
            lock (_gate) { _bindings.Remove(KeyOf(reference, revision, FieldScope)); _bindings.Remove(KeyOf(reference, revision, CompositionScope)); }
        }

        private void Record(string key, ContractRouteBinding binding)
        {
            lock (_gate)
            {
                // Only a first-time key is enqueued, so each queued key appears once and count
                // matches distinct keys.
                if (!_bindings.ContainsKey(key)) _order.Enqueue(key);
                _bindings[key] = binding;
                // Evicts the oldest recorded keys first, whether or not they were already released
                // or expired.
                while (_order.Count > _capacity) { var dropped = _order.Dequeue(); _bindings.Remove(dropped); }
            }
        }

        // Scope prevents the field and composition verbs from consuming one another's binding.
        private static string KeyOf(ContentRef reference, RevisionToken revision, string scope) =>
            scope + "\x1F" + reference.StoreId + "\x1F" + reference.ItemId.ToString("D") + "\x1F" + reference.Locale + "\x1F" + revision.Value;
    }
}
