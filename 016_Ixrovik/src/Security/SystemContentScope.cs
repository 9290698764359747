using System;
using Ixrovik.Operations;

namespace Ixrovik.Security;

/// <summary>
/// The ambient switch for host machinery operating on content above a signed-in subject's
/// own access.
///
/// Off by default.
/// </summary>
public static class SystemContentScope
{
    /// <summary>
    /// The value true marks an open frame; HasValue reports whether any frame is open in the
    /// current ambient context.
    /// </summary>
    private sealed class Frame : AmbientScope<bool, Frame>
    {
        public Frame() : base(true) { }
    }

    /// <summary>Host plumbing that opens the platform's own scope, set once at startup.</summary>
    /// <remarks>
    /// Seams may read whether a scope is open through <see cref="IsActive"/>, never which body
    /// opened it.
    /// </remarks>
    public static Func<IDisposable> Provider { get; set; }

    public static bool IsActive => Frame.HasValue;

    /// <summary>
    /// Opens the scope.  When no <see cref="Provider"/> is wired, only the ambient switch is set.
    /// </summary>
    public static IDisposable Enter() => new Scope(Provider?.Invoke());

    /// <summary>
    /// Pairs the platform scope with the ambient frame so one Dispose closes both.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private readonly IDisposable _platform;
        /// <summary>
        /// The frame opens when the Scope is built, inside Enter, so IsActive is true at once.
        /// </summary>
        private readonly Frame       _frame = new Frame();

        public Scope(IDisposable platform) { _platform = platform; }

        public void Dispose()
        {
            // The platform scope is disposed first and the ambient frame after it, so IsActive
            // stays true while the platform scope closes.
            _platform?.Dispose();
            _frame.Dispose();
        }
    }
}
