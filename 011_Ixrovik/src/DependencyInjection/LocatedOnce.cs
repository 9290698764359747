using System;
using System.Threading;

namespace Ixrovik.DependencyInjection;

/// <summary>
/// A service a static facade reads from the host's container, located on first
/// use and kept. A value assigned through <see cref="Value"/> replaces the located
/// one for every later read (a test's or a tools host's own instance).
/// </summary>
public sealed class LocatedOnce<T> where T : class
{
    private T? _value;

    /// <summary>
    /// The kept instance; on first read it is asked of
    /// <see cref="ServiceLocator.ServiceProvider"/>. Null while the container is not
    /// up or holds no such service, and then asked again on the next read.
    /// </summary>
    public T Value
    {
        get
        {
            var value = Volatile.Read(ref _value);
            if (value is not null) return value;

            var located = ServiceLocator.ServiceProvider?.GetService(typeof(T)) as T;
            if (located is null) return null!;

            // The first instance kept wins, so every reader sees one instance.
            return Interlocked.CompareExchange(ref _value, located, null) ?? located;
        }
        set => Volatile.Write(ref _value, value);
    }
}
