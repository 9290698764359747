using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The store scope an agent's browse, read and write tools run inside: the stores the
    /// person behind the conversation may read, each with its provider, native name, versioning
    /// and capabilities — and the store the conversation began on, when there is one.
    /// </summary>
    /// <remarks>
    /// A store the person may not read is a store the agent does not have, so the scope holds
    /// exactly the stores that person may read. A refused scope holds no stores at all.
    /// </remarks>
    public sealed class AgentStoreScope
    {
        private AgentStoreScope(
            AgentContextState contextState,
            IReadOnlyList<AgentScopeStore> stores,
            AgentScopeStore starting,
            string refusal)
        {
            ContextState = contextState;
            Stores = stores;
            StartingStore = starting;
            Refusal = refusal;
        }

        public AgentContextState ContextState { get; }

        public IReadOnlyList<AgentScopeStore> Stores { get; }

        public AgentScopeStore StartingStore { get; }

        /// <summary>
        /// Set when the persisted context names a store the process cannot serve; the executor
        /// must then refuse the turn rather than browse a different store under the same name.
        /// </summary>
        public string Refusal { get; }

        /// <summary>
        /// Refused is marked by the message alone; Refused always supplies a non-empty one.
        /// </summary>
        public bool IsRefused => Refusal is not null;

        /// <summary>
        /// The distinct provider names the stores report, in registration order.
        /// </summary>
        public IReadOnlyList<string> Providers => Stores
            .Select(store => store.ProviderName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        public bool HasProvider(string providerName)
        {
            return !string.IsNullOrWhiteSpace(providerName)
                && Stores.Any(store => string.Equals(store.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasCapability(ContentCapability capability)
        {
            // False on a refused scope, since it holds no stores.
            return Stores.Any(store => store.Supports(capability));
        }

        internal static AgentStoreScope Resolved(
            AgentContextState state,
            IReadOnlyList<AgentScopeStore> stores,
            AgentScopeStore starting)
        {
            return new AgentStoreScope(state, stores, starting, null);
        }

        internal static AgentStoreScope Refused(AgentContextState state, string refusal)
        {
            // A refused scope never carries stores or a starting store, so tools that ignore
            // IsRefused still see nothing to browse.
            return new AgentStoreScope(state, Array.Empty<AgentScopeStore>(), null,
                string.IsNullOrWhiteSpace(refusal) ? "The agent context names no readable item." : refusal);
        }

        /// <summary>
        /// A scope over the given stores, present when a starting store is given.
        /// </summary>
        public static AgentStoreScope Of(
            IEnumerable<AgentScopeStore> stores,
            AgentScopeStore starting = null)
        {
            // The starting store is not checked to be among the stores; null entries are removed
            // and a null sequence becomes empty.
            return new AgentStoreScope(
                starting is null ? AgentContextState.Absent : AgentContextState.Present,
                stores?.Where(store => store is not null).ToList() ?? new List<AgentScopeStore>(),
                starting,
                null);
        }
    }

    public sealed class AgentScopeStore
    {
        public AgentScopeStore(
            string storeId,
            string name,
            string providerName,
            string nativeName,
            StoreOperationCapabilities capabilities,
            ContentVersioning? versioning,
            bool publishesComposition,
            bool publishesBrowse)
        {
            StoreId = storeId ?? throw new ArgumentNullException(nameof(storeId));
            // A blank display name falls back to the id, so Name is never blank.
            Name = string.IsNullOrWhiteSpace(name) ? storeId : name;
            // Empty rather than null, so provider comparisons need no null check.
            ProviderName = providerName ?? string.Empty;
            NativeName = nativeName;
            Capabilities = capabilities;
            Versioning = versioning;
            PublishesComposition = publishesComposition;
            PublishesBrowse = publishesBrowse;
        }

        public string StoreId { get; }

        public string Name { get; }

        /// <summary>
        /// The provider for this store; may be empty when the registration cannot answer.
        /// </summary>
        public string ProviderName { get; }

        /// <summary>
        /// What this store is natively called by its backend, or null when the backend says
        /// nothing.
        /// </summary>
        public string NativeName { get; }

        /// <summary>
        /// The operation capabilities of the store, preferring the backend's own statement.
        /// </summary>
        public StoreOperationCapabilities Capabilities { get; }

        /// <summary>
        /// How the store versions its entries. Null when the backend does not speak for itself,
        /// which is said rather than guessed.
        /// </summary>
        public ContentVersioning? Versioning { get; }

        /// <summary>
        /// Whether this store holds compositions at all: item connections, layers and
        /// placements.
        /// </summary>
        public bool PublishesComposition { get; }

        /// <summary>
        /// Whether this store can list, search and navigate.
        /// </summary>
        public bool PublishesBrowse { get; }

        /// <summary>
        /// True when the store's backend reports it keeps no versions.
        /// </summary>
        public bool IsUnversioned => Versioning == ContentVersioning.Unversioned;

        /// <summary>
        /// True when the backend advertised that capability for this store.
        /// </summary>
        public bool Supports(ContentCapability capability)
        {
            try
            {
                // A capability counts when the statement names any support other than Unsupported;
                // a missing statement or entry is false, as is a throwing one.
                return Capabilities?.Capabilities?.Get(capability) is { } support
                    && support != CapabilitySupport.None;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the store's capability statement supports that operation.
        /// </summary>
        public bool Supports(ContentOperation operation)
        {
            try
            {
                // Without a capability statement every operation is unsupported.
                return Capabilities?.Supports(operation) ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
