/*
 * Lists the registered content stores and their capabilities, and lets stores be registered,
 * removed or replaced, with a change event for listeners.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Media;

namespace Ixrovik.Providers;

public interface IContentStoreCatalog
{
    IReadOnlyList<ContentStore> Stores { get; }
    ContentCapabilitySet CapabilitiesOf(string storeId);
}

public interface IContentStoreRegistry : IContentStoreCatalog
{
    event Action StoresChanged;
    /// <summary>
    /// Exposes the exceptions gathered during the last change notification.
    /// </summary>
    IReadOnlyList<Exception> LastNotificationErrors { get; }

    void Register(ContentStoreRegistration registration);
    void Unregister(string storeId, ContentStoreRegistration registration);
    void Replace(ContentStoreRegistration previous, ContentStoreRegistration next);

    /// <summary>
    /// The class constraint lets T? express an absent capability as null.
    /// </summary>
    T? GetCapability<T>(string storeId) where T : class;
    ContentStoreRegistration? Find(string storeId);
}
