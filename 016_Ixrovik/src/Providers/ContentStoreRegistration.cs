using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Providers;

/// <summary>
/// One registered store with the services it serves. Each service is keyed under every keyable contract it
/// implements (<see cref="ContentCapabilityServiceMap.IsContract"/>); two services behind one contract are refused.
/// The capabilities are described from the contracts present and the store's write permission.
/// </summary>
public sealed class ContentStoreRegistration
{
    private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
    private readonly IReadOnlyDictionary<(ContentCapability Capability, bool Writer), object> _stated;

    public ContentStoreRegistration(ContentStore store, IEnumerable<object> services)
    {
        Store = store ?? throw new ArgumentNullException(nameof(store));
        if (services == null)
            throw new ArgumentNullException(nameof(services));

        foreach (object service in services)
        {
            if (service == null)
                throw new ArgumentException("A registration holds no null service.", nameof(services));

            foreach (Type contract in service.GetType().GetInterfaces().Where(ContentCapabilityServiceMap.IsContract))
            {
                // The same instance under one contract twice is one service.
                if (_services.TryGetValue(contract, out object existing) && !ReferenceEquals(existing, service))
                    throw new ArgumentException("Two services are registered behind " + contract.FullName + ".", nameof(services));
                _services[contract] = service;
            }
        }

        _stated = ContentCapabilityServiceMap.IndexStated(_services);
        Capabilities = ContentCapabilityServiceMap.Describe(store.CanWrite, _services.Keys);
    }

    public ContentStore Store { get; }

    public ContentCapabilitySet Capabilities { get; }

    /// <summary>The service registered behind contract T, or null where the store serves none.</summary>
    public T GetCapability<T>() where T : class
    {
        ContentCapabilityServiceMap.Lookup<T>.Require();
        return _services.TryGetValue(typeof(T), out object service) ? (T)service : null;
    }

    /// <summary>The service that states the read (or, with <paramref name="writer"/>, the write) half of a capability.</summary>
    public object GetStatedCapability(ContentCapability capability, bool writer = false)
        => _stated.TryGetValue((capability, writer), out object service) ? service : null;
}
