namespace Ixrovik.Operations;

/// <summary>
/// An ambient value that flows with the async context for the lifetime of a scope. Each scope type
/// <typeparamref name="TScope"/> keeps its own stack: constructing a scope enters its value, disposing it
/// returns to the value of the scope it was entered inside.
/// </summary>
public abstract class AmbientScope<TValue, TScope> : IDisposable
    where TScope : AmbientScope<TValue, TScope>
{
    private static readonly AsyncLocal<AmbientScope<TValue, TScope>> Ambient = new();

    private readonly AmbientScope<TValue, TScope> _previous;
    private readonly TValue _value;
    private bool _disposed;

    protected AmbientScope(TValue value)
    {
        _value = value;
        _previous = Ambient.Value;
        Ambient.Value = this;
    }

    /// <summary>Whether a scope of this type is entered in the current context.</summary>
    public static bool HasValue => Ambient.Value != null;

    /// <summary>The innermost entered value; the default of <typeparamref name="TValue"/> when none is entered.</summary>
    public static TValue CurrentValue
    {
        get
        {
            var current = Ambient.Value;
            return current != null ? current._value : default;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Only the innermost scope restores its predecessor, so a scope disposed out of order
        // leaves the ambient value of the scopes entered after it in place.
        if (ReferenceEquals(Ambient.Value, this))
            Ambient.Value = _previous;
    }
}
