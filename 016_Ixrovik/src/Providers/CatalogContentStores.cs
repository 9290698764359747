/*
 * Turns a content store registry into lookups of stores, registration tokens, backends and change
 * feeds. Build turns each registration into a BackendEntry the first time it is looked up, and the
 * entry is kept for reuse. Build assembles a ContentBackend from the registration's capability
 * interfaces, or leaves the backend null when a required one is missing. Every lookup finds the
 * registration by store id and then reads that shared cache. Change notifications from the
 * registry are re-raised through this class's own StoresChanged event, which the constructor
 * subscribes to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Providers
{
    public sealed class CatalogContentStores : IContentStores
    {
        private readonly IContentStoreRegistry _catalog;
        /// <summary>
        /// Entries are keyed by the registration object's identity and live only as long as that
        /// object does. A registry that replaces a registration therefore gets a freshly built
        /// entry on the next lookup rather than a stale backend.
        /// </summary>
        private readonly ConditionalWeakTable<ContentStoreRegistration, BackendEntry> _backends = new ConditionalWeakTable<ContentStoreRegistration, BackendEntry>();

        public CatalogContentStores(IContentStoreRegistry catalog)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            // Relaying goes through RelayStoresChanged, so listeners here see every registry
            // change without subscribing to the registry themselves.
            _catalog.StoresChanged += RelayStoresChanged;
        }

        public event Action StoresChanged;

        private void RelayStoresChanged()
        {
            // Reading the event into a local once means a listener removed concurrently cannot
            // turn the delegate null between the check and the loop.
            Action changed = StoresChanged;
            if (changed == null)
            {
                return;
            }

            // Calling each delegate from the invocation list separately, instead of invoking
            // changed() once, is what lets the loop keep going after one subscriber throws.
            foreach (Action subscriber in changed.GetInvocationList())
            {
                try { subscriber(); }
                catch { /* One listener cannot prevent the registry from notifying the others. */ }
            }
        }

        public IReadOnlyList<ContentStore> Stores => _catalog.Stores;

        /// <summary>
        /// Returns null for a blank or unknown id instead of throwing. A registration that lacks
        /// the required capabilities still yields a token, because Build creates one in both of its
        /// branches.
        /// </summary>
        public ContentStoreRegistrationToken RegistrationOf(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return null;
            }

            ContentStoreRegistration registration = _catalog.Find(storeId);
            return registration == null
                ? null
                : _backends.GetValue(registration, Build).Registration;
        }

        /// <summary>
        /// Unlike the other lookups, an unknown id throws KeyNotFoundException. Without a backend,
        /// the fallback reports the registration's own capabilities with an empty list of operation
        /// capabilities.
        /// </summary>
        public StoreOperationCapabilities CapabilitiesOf(string storeId)
        {
            Ixrovik.Utils.ContentArguments.Required(storeId, nameof(storeId));
            ContentStoreRegistration registration = _catalog.Find(storeId)
                ?? throw new KeyNotFoundException("Unknown content store: " + storeId);
            return BackendOf(registration)?.Capabilities
                ?? new StoreOperationCapabilities(registration.Store.Id, registration.Capabilities, Array.Empty<StoreOperationCapability>());
        }

        /// <summary>
        /// A null reference throws, while a reference whose store id is blank or unregistered
        /// yields null through the string overload.
        /// </summary>
        public ContentBackend Resolve(ContentRef reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException(nameof(reference));
            }
            return Resolve(reference.StoreId);
        }

        public ContentBackend Resolve(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return null;
            }
            ContentStoreRegistration registration = _catalog.Find(storeId);
            return registration == null ? null : BackendOf(registration);
        }

        public ContentStore StoreNamed(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Provider identifiers are canonical. The registry key is used first without parsing it as GUID/URI.
            ContentStoreRegistration byRegistryId = _catalog.Find(name);
            if (byRegistryId != null)
            {
                return byRegistryId.Store;
            }

            // A store-native name is scoped by backend.  A name shared by two backends is therefore ambiguous,
            // not a reason to silently choose the first match.
            ContentStore match = null;
            // Example: if two backends both report the native name "master", the second hit
            // returns null; "Master" also matches because case is ignored. Stores with no
            // registration or no backend are skipped.
            foreach (ContentStore store in _catalog.Stores)
            {
                ContentStoreRegistration registration = _catalog.Find(store.Id);
                string nativeName = registration == null ? null : BackendOf(registration)?.NativeName;
                if (nativeName != null && string.Equals(nativeName, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (match != null)
                    {
                        return null;
                    }
                    match = store;
                }
            }
            return match;
        }

        /// <summary>
        /// Compares backend ids with case-sensitive ordinal comparison and returns the first hit in
        /// the registry's store order, so a later backend with the same id is never returned.
        /// </summary>
        public ContentBackend FindIssuer(string backendId)
        {
            if (string.IsNullOrWhiteSpace(backendId))
            {
                return null;
            }

            foreach (ContentStore store in _catalog.Stores)
            {
                ContentStoreRegistration registration = _catalog.Find(store.Id);
                if (registration == null)
                {
                    continue;
                }
                ContentBackend backend = BackendOf(registration);
                if (backend != null && string.Equals(backend.BackendId, backendId, StringComparison.Ordinal))
                {
                    return backend;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the change feed straight from the registration, so it works even when the
        /// registration has no full backend; blank or unknown ids give null.
        /// </summary>
        public IContentChanges ChangesOf(string storeId)
            => string.IsNullOrWhiteSpace(storeId) ? null : _catalog.Find(storeId)?.GetCapability<IContentChanges>();

        private ContentBackend BackendOf(ContentStoreRegistration registration)
        {
            return _backends.GetValue(registration, Build).Backend;
        }

        /// <summary>
        /// Editable, access and declaration capabilities are the minimum for a backend, and all
        /// other capabilities are passed on as retrieved, possibly null. Either way the entry
        /// carries a registration token for the store, which RegistrationOf returns.
        /// </summary>
        private static BackendEntry Build(ContentStoreRegistration registration)
        {
            IContentBackendDeclaration declaration = registration.GetCapability<IContentBackendDeclaration>();
            IEditableContent editable = registration.GetCapability<IEditableContent>();
            IContentAccess access = registration.GetCapability<IContentAccess>();
            if (declaration == null || editable == null || access == null)
            {
                return new BackendEntry(null, new ContentStoreRegistrationToken(registration.Store));
            }

            return new BackendEntry(
                ContentBackend.FromFaces(
                    registration.Store.Id,
                    editable,
                    access,
                    registration.GetCapability<IContentUndo>(),
                    registration.GetCapability<IContentPublishing>(),
                    registration.GetCapability<IContentComposition>(),
                    registration.GetCapability<IContentBrowse>(),
                    registration.GetCapability<IContentTypes>(),
                    registration.GetCapability<IContentMutations>(),
                    registration.GetCapability<IContentExport>(),
                    registration.GetCapability<IContentMedia>(),
                    registration.GetCapability<IContentValidation>(),
                    declaration),
                new ContentStoreRegistrationToken(registration.Store));
        }

        private sealed class BackendEntry
        {
            public BackendEntry(ContentBackend backend, ContentStoreRegistrationToken registration)
            {
                Backend = backend;
                Registration = registration;
            }
            public ContentBackend Backend { get; }
            public ContentStoreRegistrationToken Registration { get; }
        }
    }
}
