using Ixrovik.Content;
using Ixrovik.Providers;

namespace Ixrovik.Server;

/// <summary>
/// The process's content store registry: the registrations the mounts and integrations publish,
/// kept in memory in registration order, one per exact store id. Every change raises
/// <see cref="StoresChanged"/> after the registry is consistent; a failing handler does not stop
/// the others, and its exception is kept in <see cref="LastNotificationErrors"/>.
/// </summary>
internal sealed class InMemoryContentStoreRegistry : IContentStoreRegistry
{
    private readonly object _sync = new();
    private readonly List<ContentStoreRegistration> _registrations = new();
    private IReadOnlyList<Exception> _lastNotificationErrors = Array.Empty<Exception>();

    public event Action StoresChanged;

    public IReadOnlyList<Exception> LastNotificationErrors => _lastNotificationErrors;

    public IReadOnlyList<ContentStore> Stores
    {
        get
        {
            lock (_sync)
            {
                return _registrations.Select(registration => registration.Store).ToArray();
            }
        }
    }

    public ContentCapabilitySet CapabilitiesOf(string storeId)
        => Find(storeId)?.Capabilities ?? new ContentCapabilitySet(false, Array.Empty<ContentCapabilityImplementation>());

    public void Register(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        lock (_sync)
        {
            if (IndexOf(registration.Store.Id) >= 0)
                throw new InvalidOperationException($"A content store with id '{registration.Store.Id}' is already registered.");
            _registrations.Add(registration);
        }

        Notify();
    }

    /// <summary>Removes the store only while <paramref name="registration"/> is still the one registered for it.</summary>
    public void Unregister(string storeId, ContentStoreRegistration registration)
    {
        lock (_sync)
        {
            var index = IndexOf(storeId);
            if (index < 0 || !ReferenceEquals(_registrations[index], registration))
                return;
            _registrations.RemoveAt(index);
        }

        Notify();
    }

    public void Replace(ContentStoreRegistration previous, ContentStoreRegistration next)
    {
        // A mount's first publication has no registration before it, and a retirement none after.
        if (previous is null)
        {
            if (next is not null)
                Register(next);
            return;
        }

        if (next is null)
        {
            Unregister(previous.Store.Id, previous);
            return;
        }

        if (!string.Equals(previous.Store.Id, next.Store.Id, StringComparison.Ordinal))
            throw new ArgumentException("A replacement keeps the store id.", nameof(next));

        lock (_sync)
        {
            var index = IndexOf(previous.Store.Id);
            if (index < 0 || !ReferenceEquals(_registrations[index], previous))
                throw new InvalidOperationException($"The registration of content store '{previous.Store.Id}' changed before it could be replaced.");
            _registrations[index] = next;
        }

        Notify();
    }

    public T? GetCapability<T>(string storeId) where T : class => Find(storeId)?.GetCapability<T>();

    public ContentStoreRegistration? Find(string storeId)
    {
        lock (_sync)
        {
            var index = IndexOf(storeId);
            return index < 0 ? null : _registrations[index];
        }
    }

    private int IndexOf(string storeId)
        => storeId is null ? -1 : _registrations.FindIndex(registration => string.Equals(registration.Store.Id, storeId, StringComparison.Ordinal));

    private void Notify()
    {
        var errors = new List<Exception>();
        foreach (var handler in StoresChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                ((Action)handler)();
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }

        _lastNotificationErrors = errors;
    }
}
