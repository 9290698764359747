using System;
using System.Threading.Tasks;
using Ixrovik.Providers;

namespace Ixrovik.Contentful;

/// <summary>Active-mount provider leases and the only access path for Contentful provider services.</summary>
[ContentCapabilityService]
public interface IContentfulMountAccessor
{
    /// <summary>Reports whether an active mount provider matches the predicate without exposing the provider.</summary>
    bool CanHandle(Func<ContentfulItemProvider, bool> predicate);

    /// <summary>Leases an active mount provider and runs a synchronous action while the service guard is held.</summary>
    T Read<T>(Func<ContentfulItemProvider, T> action);

    /// <summary>Leases an active mount provider and runs an asynchronous action while the service guard is held.</summary>
    Task<T> ReadAsync<T>(Func<ContentfulItemProvider, Task<T>> action);

    /// <summary>Runs a synchronous action against an active mount provider, if one is active.</summary>
    T? ReadIfActive<T>(Func<ContentfulItemProvider, T> action) where T : class;

    /// <summary>Leases an active mount provider and runs an asynchronous action while the service guard is held.</summary>
    Task WriteAsync(Func<ContentfulItemProvider, Task> action);

    /// <summary>Leases an active mount provider and runs an asynchronous action while the service guard is held.</summary>
    Task<T> WriteAsync<T>(Func<ContentfulItemProvider, Task<T>> action);
}
