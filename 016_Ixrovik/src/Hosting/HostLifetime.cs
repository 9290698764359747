using System;
using System.Threading;

namespace Ixrovik.Hosting
{
    /// <summary>
    /// Whether the content kernel was composed into this process. The host installs the answer once at startup;
    /// a test may override it for one async flow with <see cref="Assume"/>.
    /// </summary>
    public static class KernelAvailability
    {
        /// <summary>
        /// Unknown means neither installed nor assumed; it lets a flow with no override fall
        /// through to the installed answer.
        /// </summary>
        private const int Unknown = 0;
        private const int Composed = 1;
        private const int NotComposed = 2;

        /// <summary>What a refused feature says when the kernel was not composed.</summary>
        public const string StandaloneHostNotice =
            "this feature needs an integration this host does not run";

        /// <summary>
        /// Whether the kernel was composed into this process. True until the host has said otherwise.
        /// </summary>
        public static bool IsComposed
        {
            get
            {
                var assumed = Assumed.Value;
                // A flow's own override wins over the process-wide answer.
                var current = assumed != Unknown ? assumed : Volatile.Read(ref _installed);
                // Unknown counts as composed, so before Install runs every feature is allowed.
                return current != NotComposed;
            }
        }

        /// <summary>
        /// Whether the host has installed its answer.
        /// </summary>
        public static bool IsInstalled =>
            Volatile.Read(ref _installed) != Unknown;

        /// <summary>
        /// Set by the host when it decides whether the kernel is composed.
        /// </summary>
        public static void Install(bool composed) =>
            Volatile.Write(ref _installed, composed ? Composed : NotComposed);

        /// <summary>
        /// Overrides the composition answer for this async flow until the returned token is disposed.
        /// </summary>
        public static IDisposable Assume(bool composed)
        {
            // The prior value is kept so nested overrides unwind in turn when disposed in reverse
            // order.
            var previous = Assumed.Value;
            Assumed.Value = composed ? Composed : NotComposed;
            return new Restore(previous);
        }

        /// <summary>
        /// Throws <see cref="KernelNotComposedException"/> naming the feature when the kernel was not composed.
        /// </summary>
        public static void Require(string featureName)
        {
            if (!IsComposed)
            {
                throw new KernelNotComposedException(featureName);
            }
        }

        /// <summary>
        /// The message a refusal of the named feature carries.
        /// </summary>
        public static string DescribeRefusal(string featureName)
        {
            return KernelNotComposedException.MessageFor(featureName);
        }

        private static int _installed = Unknown;

        private static readonly AsyncLocal<int> Assumed = new AsyncLocal<int>();

        private sealed class Restore : IDisposable
        {
            private readonly int _previous;
            private bool _disposed;

            public Restore(int previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so it cannot overwrite an inner override restored
                // later.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                Assumed.Value = _previous;
            }
        }
    }

    /// <summary>
    /// The refusal <see cref="KernelAvailability.Require"/> raises, so a host can log it by name.
    /// </summary>
    public sealed class KernelNotComposedException : InvalidOperationException
    {
        /// <param name="featureName">The feature being run, so a caller can log it rather than decode a message.</param>
        public KernelNotComposedException(string featureName)
            : base(MessageFor(featureName))
        {
            // A blank name is stored as "This feature", matching the message text.
            FeatureName = string.IsNullOrWhiteSpace(featureName)
                ? "This feature"
                : featureName;
        }

        public string FeatureName { get; }

        public static string MessageFor(string featureName)
        {
            var name = string.IsNullOrWhiteSpace(featureName) ? "This feature" : featureName;
            // E.g. "Search" gives "Search: this feature needs an integration this host does not
            // run."
            return name + ": " + KernelAvailability.StandaloneHostNotice + ".";
        }
    }
}
