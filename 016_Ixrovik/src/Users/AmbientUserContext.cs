using System;
using Ixrovik.Operations;

namespace Ixrovik.Users
{
    /// <summary>
    /// Carries the authenticated <see cref="AmbientUser"/> recorded with the current operation, either from an
    /// entered frame or from the installed <see cref="IAmbientUserBridge"/>.
    /// </summary>
    public static class AmbientUserContext
    {
        /// <summary>
        /// The frame type only ties the scope storage to AmbientUser; the user it holds is the
        /// value AmbientScope carries.
        /// </summary>
        private sealed class Frame : AmbientScope<AmbientUser, Frame>
        {
            public Frame(AmbientUser user) : base(user) { }
        }

        private static IAmbientUserBridge _bridge;

        private static Func<AmbientUser> _effectiveSource;

        /// <summary>
        /// The identity the current operation runs under: the entered frame's user, otherwise the one resolved by
        /// the installed <see cref="IAmbientUserBridge"/>; null where neither is available.
        /// </summary>
        public static AmbientUser Current
        {
            get
            {
                // An entered frame always takes precedence over the bridge, so a test or a nested
                // Enter can override the platform's identity.
                var user = AmbientScope<AmbientUser, Frame>.CurrentValue;
                if (user != null)
                {
                    return user;
                }

                // Read the field once, so a concurrent ResetBridge cannot null it between the
                // check and the Resolve call.
                var bridge = System.Threading.Volatile.Read(ref _bridge);
                return bridge == null ? null : bridge.Resolve();
            }
        }

        /// <summary>
        /// The identity visibility gates, tile tails and twins are evaluated against: the field answer when one is
        /// installed, otherwise <see cref="Current"/>. An installed source that answers null serves
        /// <see cref="Current"/>.
        /// </summary>
        public static AmbientUser Effective
        {
            get
            {
                var source = System.Threading.Volatile.Read(ref _effectiveSource);
                // A source that answers null falls back to Current rather than yielding null, so
                // installing a source never hides the running user.
                return source == null ? Current : (source() ?? Current);
            }
        }

        /// <summary>True once a field answer source is installed.</summary>
        public static bool HasEffectiveSource => System.Threading.Volatile.Read(ref _effectiveSource) != null;

        /// <summary>Installs the limited-user field answer read by <see cref="Effective"/>.</summary>
        public static void InstallEffectiveSource(Func<AmbientUser> source)
        {
            if (source == null) throw new ArgumentNullException("source");
            // Volatile write pairs with the volatile reads in Effective and HasEffectiveSource, so
            // other threads see the installed source.
            System.Threading.Volatile.Write(ref _effectiveSource, source);
        }

        /// <summary>Removes the field answer source (tests, and clean shutdown of the platform host).</summary>
        public static void ResetEffectiveSource()
        {
            System.Threading.Volatile.Write(ref _effectiveSource, null);
        }

        /// <summary>True when an entered frame is in effect.</summary>
        public static bool HasScope => AmbientScope<AmbientUser, Frame>.HasValue;

        /// <summary>The bridge installed by the platform host, for introspection in tests.</summary>
        public static IAmbientUserBridge Bridge => System.Threading.Volatile.Read(ref _bridge);

        private sealed class Scope : IDisposable
        {
            private Frame _frame;
            private IDisposable _mirror;

            public Scope(Frame frame, IDisposable mirror)
            {
                _frame = frame;
                _mirror = mirror;
            }

            public void Dispose()
            {
                // The mirror is released before the frame, the reverse of the order Enter created
                // them. Exchange with null makes a second Dispose a no-op.
                var mirror = System.Threading.Interlocked.Exchange(ref _mirror, null);
                mirror?.Dispose();

                var frame = System.Threading.Interlocked.Exchange(ref _frame, null);
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Pushes an explicit user for the enclosed work.
        /// </summary>
        /// <param name="user">The user the enclosed work runs under.</param>
        /// <returns>A disposable scope that restores the previous identity.</returns>
        public static IDisposable Enter(AmbientUser user)
        {
            if (user == null) throw new ArgumentNullException("user");

            // The frame is created before the bridge is called, so it must be disposed on the
            // failure path below.
            var frame = new Frame(user);
            IDisposable mirror = null;
            try
            {
                // The installed bridge mirrors the identity into the platform's own scope; without a bridge the
                // frame alone carries it.
                mirror = System.Threading.Volatile.Read(ref _bridge)?.Mirror(user);
            }
            catch
            {
                // The frame is released when mirroring fails.
                frame.Dispose();
                // Rethrow keeps the bridge's original exception; the caller never receives a
                // scope.
                throw;
            }

            // The mirror may be null when no bridge is installed; Scope.Dispose tolerates that.
            return new Scope(frame, mirror);
        }

        /// <summary>
        /// Installs the bridge the platform host provides; tests may install a fake.
        /// </summary>
        public static void InstallBridge(IAmbientUserBridge bridge)
        {
            if (bridge == null) throw new ArgumentNullException("bridge");
            System.Threading.Volatile.Write(ref _bridge, bridge);
        }

        /// <summary>Removes the bridge (tests, and clean shutdown of the host).</summary>
        public static void ResetBridge()
        {
            System.Threading.Volatile.Write(ref _bridge, null);
        }
    }
}
