/*
 * Holds a default value with its content hash. Clone copies the hash and leaves copying the value
 * to the caller's delegate.
 */
using System;

namespace Ixrovik.Settings;

public sealed class SettingsDefaultDocument<T>
{
    public T Value { get; set; } = default!;

    public string ContentHash { get; set; } = string.Empty;

    public SettingsDefaultDocument<T> Clone(Func<T, T> cloneValue)
    {
        return new SettingsDefaultDocument<T>
        {
            Value = cloneValue(Value),
            ContentHash = ContentHash
        };
    }
}
