/*
 * Registry of content stores. It lists them, reports per-store capabilities, registrations and
 * change feeds, and resolves a backend by store id or ContentRef.
 */
using Ixrovik.ComponentProviders;

namespace Ixrovik.Content.Contracts
{
    public interface IContentStores
    {
        IReadOnlyList<ContentStore> Stores { get; }

        StoreOperationCapabilities CapabilitiesOf(string storeId);

        ContentBackend Resolve(ContentRef reference);

        ContentBackend Resolve(string storeId);

        ContentStore StoreNamed(string name);

        /// <summary>
        /// Unlike the Resolve overloads, the return type is nullable, so an unknown backend id can
        /// yield null.
        /// </summary>
        ContentBackend? FindIssuer(string backendId);

        event Action StoresChanged;

        ContentStoreRegistrationToken RegistrationOf(string storeId);

        // The named store's change feed — Content/Changes/IContentChanges in
        // design/turn-extensibility.md.
        IContentChanges ChangesOf(string storeId);
    }
}
