using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Ai;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Resolves the store scope an agent's tools run inside, from the context the agent was
    /// started with.
    /// </summary>
    public static class AgentStoreScopeResolver
    {
        /// <summary>
        /// Bounds the cache; once reached, expired entries go first and the whole cache is dropped
        /// if that frees nothing.
        /// </summary>
        private const int CacheLimit = 512;

        /// <summary>
        /// Forgets every remembered scope. Scopes are remembered for a short while, keyed on the
        /// agent, the context's current item, the acting person and the store set; a remembered
        /// scope is used only while the store set and its registrations are unchanged.
        /// </summary>
        public static void ClearCache()
        {
            Cache.Clear();
        }

        /// <summary>
        /// Resolves the scope the agent's persisted context — and its acting person — describe.
        /// </summary>
        public static AgentStoreScope For(Agent agent)
        {
            // A null agent still resolves, with no context and no person.
            return For(agent, agent?.Context, agent?.UserId);
        }

        /// <summary>
        /// Resolves the scope of one specific execution, which can carry its own context and its
        /// own acting person. The execution's values win when present, falling back to the agent's.
        /// </summary>
        public static AgentStoreScope For(Agent agent, AgentExecutionContext execution)
        {
            // A blank execution user name falls back to the agent's, so an empty string never
            // stands for an anonymous person.
            return For(agent, execution?.Context ?? agent?.Context,
                string.IsNullOrWhiteSpace(execution?.UserId) ? agent?.UserId : execution.UserId);
        }

        /// <summary>
        /// Resolves a scope over the stores this process serves, as seen by the person behind
        /// <paramref name="userName"/>. Every rule documented on <see cref="Resolve"/> applies.
        /// </summary>
        public static AgentStoreScope For(Agent agent, AgentContextData context, string userName)
        {
            // The store set is read once and used both for the key and for resolving, so one call
            // never mixes two sets.
            var stores = ContractAgentReads.Stores;
            var person = PersonOf(userName);
            return Cached(agent?.Id ?? Guid.Empty, context, person, stores);
        }

        /// <summary>
        /// The acting person behind a user name, or <see langword="null"/> when there is none or
        /// it cannot be read.
        /// </summary>
        internal static ActingSubject PersonOf(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            // Any failure looking up the person becomes no person, which Resolve then treats as an
            // unnamed reader.
            try
            {
                return AgentAccess.NamedSubject(userName)?.Acting();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static AgentStoreScope Cached(Guid agentId, AgentContextData context, ActingSubject person, IContentStores stores)
        {
            var key = CacheKey(agentId, context, person, stores);
            var now = UtcNow();
            // An entry must be both unexpired and still current against the live registrations;
            // either failing resolves afresh and overwrites it.
            if (Cache.TryGetValue(key, out var cached) && cached.ExpiresAt > now && cached.StillCurrent(stores))
            {
                return cached.Scope;
            }

            var scope = Resolve(context, person, stores);
            // The count is checked without a lock, so concurrent callers may briefly exceed the
            // limit or clear together; entries are only lost, never wrong.
            if (Cache.Count >= CacheLimit)
            {
                foreach (var expired in Cache.Where(entry => entry.Value.ExpiresAt <= now).Select(entry => entry.Key).ToList())
                {
                    Cache.TryRemove(expired, out _);
                }

                if (Cache.Count >= CacheLimit)
                {
                    Cache.Clear();
                }
            }

            // Tokens are taken after resolving, so a registration that changes during Resolve can
            // be stored with its new token beside a scope built on the old one.
            Cache[key] = new CachedScope(scope, Tokens(stores), stores, now + CacheLifetime);
            return scope;
        }

        private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(60);

        private static readonly ConcurrentDictionary<string, CachedScope> Cache =
            new ConcurrentDictionary<string, CachedScope>(StringComparer.Ordinal);

        /// <summary>
        /// Substitutable for tests; reads the clock the cache's expiry uses.
        /// </summary>
        internal static Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// The agent, the acting person, the item the context currently names and the identity of
        /// the store set, joined behind delimiters neither text carries.
        /// </summary>
        private static string CacheKey(
            Guid agentId,
            AgentContextData context,
            ActingSubject person,
            IContentStores stores)
        {
            // Only the current item's reference enters the key; other context fields do not, so
            // two contexts on the same item share a scope.
            var item = context?.CurrentItemRef is AgentCurrentItemRef reference
                ? string.Join(
                    "\u001f",
                    reference.CoordinateVersion,
                    reference.Database ?? "",
                    reference.Id ?? "",
                    reference.Language ?? "",
                    reference.Version)
                : "-";
            // The store set is keyed by reference identity, not content; a new set instance always
            // misses, and StillCurrent checks the same identity again.
            return string.Join("\u001e", agentId.ToString("N"), person?.Kind.ToString() ?? "", person?.SubjectId ?? "", item,
                stores is null ? "0" : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(stores).ToString());
        }

        /// <summary>
        /// A remembered scope, with the store set and the registration tokens it was resolved
        /// against.
        /// </summary>
        private sealed class CachedScope
        {
            private readonly IReadOnlyList<(string Store, ContentStoreRegistrationToken Token)> _tokens;
            private readonly IContentStores _stores;

            public CachedScope(
                AgentStoreScope scope,
                IReadOnlyList<(string Store, ContentStoreRegistrationToken Token)> tokens,
                IContentStores stores,
                DateTime expiresAt)
            {
                Scope = scope;
                _tokens = tokens;
                _stores = stores;
                ExpiresAt = expiresAt;
            }

            public AgentStoreScope Scope { get; }

            public DateTime ExpiresAt { get; }

            /// <summary>
            /// True when <paramref name="stores"/> is the instance already compared (reference
            /// equality) and its registered store list and tokens still match what was captured.
            /// </summary>
            public bool StillCurrent(IContentStores stores)
            {
                // A different instance is never current, even with equal contents.
                if (!ReferenceEquals(stores, _stores))
                {
                    return false;
                }

                var current = Tokens(stores);
                if (current.Count != _tokens.Count)
                {
                    return false;
                }

                for (var index = 0; index < current.Count; index++)
                {
                    // Tokens compare by reference and in registration order, so re-registering a
                    // store, or reordering stores, invalidates the entry.
                    if (!string.Equals(current[index].Store, _tokens[index].Store, StringComparison.Ordinal)
                        || !ReferenceEquals(current[index].Token, _tokens[index].Token))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Resolves the store scope the persisted context describes, from the given stores and
        /// the person they evaluate access for. A store out of that person's view is left out of
        /// the scope, and the turn is refused when the context names it. <paramref name="person"/>
        /// is <see langword="null"/> when no person is named.
        /// </summary>
        public static AgentStoreScope Resolve(AgentContextData context, ActingSubject person, IContentStores stores)
        {
            // Absent context is allowed and yields a scope with no starting store; only a
            // malformed one is refused here.
            var state = AgentContextCoordinates.TryCurrent(context, out var current);
            if (state == AgentContextState.Malformed)
            {
                return AgentStoreScope.Refused(
                    state,
                    "The agent context names no readable item: its active-item reference is not an exact coordinate "
                    + "(store, id, language and version). Reopen the item in the editor and start the agent again.");
            }

            var listed = ListedStores(stores);
            ContentStore startingStore = null;
            if (state == AgentContextState.Present)
            {
                // A name no store answers to is unknown; only several stores claiming one name
                // are ambiguous, and the refusal lists them.
                switch (FindStore(stores, listed, current.Database, out var candidates))
                {
                    case AgentStoreMatch.Unknown:
                        return AgentStoreScope.Refused(
                            state,
                            $"The agent context names the content store '{current.Database}', which no registered store answers to. "
                            + "The turn was not started.");
                    case AgentStoreMatch.Ambiguous:
                        return AgentStoreScope.Refused(
                            state,
                            $"The agent context names the content store '{current.Database}', which "
                            + $"several registered stores answer to ({string.Join(", ", candidates.Select(store => $"'{store.Id}'"))}). "
                            + "The turn was not started.");
                }

                // Exact and NativeName both leave exactly one candidate.
                startingStore = candidates[0];
            }

            var scoped = new List<AgentScopeStore>();
            AgentScopeStore startingDescription = null;
            foreach (var store in listed)
            {
                var holdsContext = startingStore is not null
                    && string.Equals(store.Id, startingStore.Id, StringComparison.Ordinal);
                // Hidden stores are silently dropped unless they hold the context, where dropping
                // would start the agent somewhere other than where it was opened.
                if (!PersonReadRoute.InView(stores, store.Id, person))
                {
                    if (holdsContext)
                    {
                        return AgentStoreScope.Refused(
                            state,
                            PersonReadRoute.StoreRefusalFor(store.Id, person)
                            ?? $"The agent context names the content store '{store.Id}', "
                            + "which is read only in your own view, and your view does not hold it. "
                            + "The turn was not started.");
                    }

                    continue;
                }

                var description = Describe(stores, store);
                scoped.Add(description);
                if (holdsContext)
                {
                    startingDescription = description;
                }
            }

            // The starting store was found by name but never described, which happens when the
            // listing changes between FindStore and the loop or when Id comparison differs; refuse
            // rather than start without it.
            if (startingStore is not null && startingDescription is null)
            {
                return AgentStoreScope.Refused(
                    state,
                    $"The agent context names the content store '{startingStore.Id}', which no backend serves. "
                    + "The turn was not started.");
            }

            return AgentStoreScope.Resolved(state, scoped, startingDescription);
        }

        internal static AgentStoreMatch FindStore(
            IContentStores stores,
            string name,
            out IReadOnlyList<ContentStore> candidates)
        {
            return FindStore(stores, ListedStores(stores), name, out candidates);
        }

        /// <summary>
        /// Finds the registered store a name refers to — by id first, then by the provider's
        /// native name. A native name several stores share is ambiguous rather than unknown, and
        /// the candidates say so.
        /// </summary>
        private static AgentStoreMatch FindStore(
            IContentStores stores,
            IReadOnlyList<ContentStore> listed,
            string name,
            out IReadOnlyList<ContentStore> candidates)
        {
            candidates = Array.Empty<ContentStore>();
            if (stores is null || string.IsNullOrWhiteSpace(name))
            {
                return AgentStoreMatch.Unknown;
            }

            // An exact ordinal id match wins outright, even if another store's native name equals
            // the same text.
            var byId = listed.FirstOrDefault(store =>
                string.Equals(store.Id, name, StringComparison.Ordinal));
            if (byId is not null)
            {
                candidates = new[] { byId };
                return AgentStoreMatch.Exact;
            }

            // Native names compare case-insensitively, unlike ids; each lookup tolerates a failing
            // backend by yielding null, which matches nothing.
            var byNativeName = listed
                .Where(store => string.Equals(NativeNameOf(stores, store.Id), name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            candidates = byNativeName;
            if (byNativeName.Count == 0)
            {
                return AgentStoreMatch.Unknown;
            }

            return byNativeName.Count == 1 ? AgentStoreMatch.NativeName : AgentStoreMatch.Ambiguous;
        }

        /// <summary>
        /// The registered stores, tolerating a store set that refuses to answer at all: an
        /// empty list.
        /// </summary>
        private static IReadOnlyList<ContentStore> ListedStores(IContentStores stores)
        {
            try
            {
                // Null stores and stores with blank ids are dropped, so every later lookup by id
                // has a usable key.
                return stores?.Stores?
                    .Where(store => store is not null && !string.IsNullOrWhiteSpace(store.Id))
                    .ToList()
                    ?? new List<ContentStore>();
            }
            catch (Exception)
            {
                return new List<ContentStore>();
            }
        }

        private static string NativeNameOf(IContentStores stores, string storeId)
        {
            try
            {
                return stores.Resolve(storeId)?.NativeName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Describes one store — its backend, its capability statement and what the backend
        /// publishes — preferring the backend's capabilities over the set's own.
        /// </summary>
        private static AgentScopeStore Describe(IContentStores stores, ContentStore store)
        {
            ContentBackend backend = null;
            try
            {
                backend = stores.Resolve(store.Id);
            }
            catch (Exception)
            {
                backend = null;
            }

            StoreOperationCapabilities capabilities = null;
            try
            {
                // Backend capabilities win; the set's own statement is used only when the backend
                // resolves to null or reports none.
                capabilities = backend?.Capabilities ?? stores.CapabilitiesOf(store.Id);
            }
            catch (Exception)
            {
                capabilities = null;
            }

            return new AgentScopeStore(
                store.Id,
                store.Name,
                store.ProviderName,
                backend?.NativeName,
                capabilities,
                backend?.Versioning,
                backend?.Composition is not null,
                backend?.Browse is not null);
        }

        /// <summary>
        /// The registration token of each of the registered stores, in registration order; a
        /// token that cannot be read is null.
        /// </summary>
        private static IReadOnlyList<(string Store, ContentStoreRegistrationToken Token)> Tokens(IContentStores stores)
        {
            var listed = ListedStores(stores);
            var tokens = new List<(string Store, ContentStoreRegistrationToken Token)>(listed.Count);
            foreach (var store in listed)
            {
                ContentStoreRegistrationToken token = null;
                try
                {
                    // A token that cannot be read is kept as null, so two failing reads compare
                    // equal by reference and the entry stays current.
                    token = stores.RegistrationOf(store.Id);
                }
                catch (Exception)
                {
                    token = null;
                }

                tokens.Add((store.Id, token));
            }

            return tokens;
        }
    }
}
