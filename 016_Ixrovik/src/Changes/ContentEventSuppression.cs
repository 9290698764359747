/*
 * Enter opens a scope that pushes an ambient frame and wraps the provider's optional disposable.
 * IsActive reports whether such a frame currently has a value.
 */
using Ixrovik.Operations;

namespace Ixrovik.Changes;

public static class ContentEventSuppression
{
    public static Func<IDisposable?>? Provider { get; set; }

    public static bool IsActive => AmbientScope<bool, Frame>.HasValue;

    public static IDisposable Enter()
    {
        return new Scope(Provider?.Invoke());
    }

    private sealed class Frame : AmbientScope<bool, Frame>
    {
        public Frame() : base(true)
        {
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly IDisposable? _platform;
        private readonly Frame _frame = new();

        public Scope(IDisposable? platform)
        {
            _platform = platform;
        }

        public void Dispose()
        {
            // The provider's disposable is released before the frame, so IsActive still holds
            // while it disposes.
            _platform?.Dispose();
            _frame.Dispose();
        }
    }
}
