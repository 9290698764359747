using System;
using Ixrovik.Licensing;

namespace Ixrovik.Reviews
{
    /// <summary>Refused when invitation-email sending is over its rate. Carries the number of seconds
    /// to wait before retrying.</summary>
    public sealed class ReviewInvitationRateLimitException : Exception
    {
        public ReviewInvitationRateLimitException(string message, int retryAfterSeconds) : base(message)
            => RetryAfterSeconds = retryAfterSeconds;

        public int RetryAfterSeconds { get; }
    }

    /// <summary>
    /// The send-path ceiling for review invitation emails: a per-account limit, and a server-wide one.
    /// <para>Both limits are in-process: a per-node effort control, not a distributed one.</para></summary>
    public sealed class ReviewInvitationThrottle
    {
        /// <summary>Recipients one account may send in the window.</summary>
        public const int DefaultUserLimit = 50;

        /// <summary>Recipients the whole server may send in the window.</summary>
        public const int DefaultGlobalLimit = 300;

        public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(15);

        private const string GlobalKey = "(global)";

        private readonly RequestRateLimiter _perUser;
        private readonly RequestRateLimiter _global;

        public ReviewInvitationThrottle(int userLimit, TimeSpan userWindow, int globalLimit, TimeSpan globalWindow)
            : this(new RequestRateLimiter(userLimit, userWindow), new RequestRateLimiter(globalLimit, globalWindow))
        {
        }

        /// <summary>Explicit limiters.</summary>
        public ReviewInvitationThrottle(RequestRateLimiter perUser, RequestRateLimiter global)
        {
            _perUser = perUser ?? throw new ArgumentNullException(nameof(perUser));
            _global = global ?? throw new ArgumentNullException(nameof(global));
        }

        /// <summary>Admits a send of <paramref name="invitationCount"/> invitation emails, or refuses it.
        /// A send refused by the per-account limit does not consume the server-wide allowance.</summary>
        public void Acquire(string userName, int invitationCount)
        {
            // Zero or negative counts consume nothing from either limit.
            if (invitationCount <= 0)
                return;

            // All anonymous senders share one per-account allowance.
            var account = string.IsNullOrWhiteSpace(userName) ? "(anonymous)" : userName.Trim();
            // Per-account is checked first, so a sender over their own limit never spends the
            // server-wide allowance.
            var actual = _perUser.TryAcquire(account, invitationCount, out var retryAfterSeconds);

            if (!actual)
                throw new ReviewInvitationRateLimitException(
                    "Too many review invitations were sent from this account recently. Please try again in about " + FormatWait(retryAfterSeconds) + ".",
                    retryAfterSeconds);

            // When the global limit refuses, the per-account recipients already acquired stay
            // spent.
            if (!_global.TryAcquire(GlobalKey, invitationCount, out retryAfterSeconds))
                throw new ReviewInvitationRateLimitException(
                    "Too many review invitations are being sent right now. Please try again in about " + FormatWait(retryAfterSeconds) + ".",
                    retryAfterSeconds);
        }

        // Minutes rather than seconds for longer waits — the wait can be most of a window.
        private static string FormatWait(int seconds)
        {
            // For example, 45 seconds reads "45 seconds", while 125 seconds rounds up to "3
            // minutes"; 0 shows as "1 seconds".
            if (seconds < 90)
                return $"{Math.Max(1, seconds)} seconds";
            var minutes = (int)Math.Ceiling(seconds / 60.0);
            return $"{minutes} minutes";
        }
    }
}
