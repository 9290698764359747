/*
 * Sorts agent response error codes into retryable or not, and works out how long to wait before a
 * retry. ShouldRetryResponseError accepts "server_error", "request_timeout" or any error
 * containing the corrupted-thought-signature marker. GetDelayBeforeRetryMs adds a backoff only for
 * timeouts, so the other retryable errors retry at once.
 */
using System;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Centralizes agent-run retry decisions so timeout and corrupted-thought-signature recovery stay consistent.
    /// </summary>
    public static class AgentRetryPolicy
    {
        private const int InitialTimeoutRetryDelayMs = 250;
        private const int MaxTimeoutRetryDelayMs = 1000;
        private const string CorruptedThoughtSignatureMarker = "corrupted thought signature";

        /// <summary>
        /// Determines whether an agent response error is eligible for a fresh-context retry.
        /// </summary>
        public static bool ShouldRetryResponseError(string error)
        {
            return string.Equals(error, "server_error", StringComparison.OrdinalIgnoreCase)
                || IsTimeoutResponseError(error)
                || IsCorruptedThoughtSignatureError(error);
        }

        public static bool IsTimeoutResponseError(string error)
        {
            return string.Equals(error, "request_timeout", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCorruptedThoughtSignatureError(string error)
        {
            // Null or blank errors are rejected before IndexOf, which would throw on null; the
            // match is a case-insensitive substring, so the marker may sit anywhere inside a
            // longer provider message.
            return !string.IsNullOrWhiteSpace(error)
                && error.IndexOf(CorruptedThoughtSignatureMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static int GetDelayBeforeRetryMs(string error, int retryAttempt)
        {
            // Only timeouts get a delay; any other error, or an attempt number of zero or below,
            // returns 0.
            if (!IsTimeoutResponseError(error) || retryAttempt <= 0)
            {
                return 0;
            }

            int delay = InitialTimeoutRetryDelayMs;
            // The delay doubles for each attempt after the first and is capped at 1000: attempt 1
            // gives 250, attempt 2 gives 500, and attempt 3 and later give 1000.
            for (int i = 1; i < retryAttempt; i++)
            {
                delay = Math.Min(delay * 2, MaxTimeoutRetryDelayMs);
            }

            return delay;
        }
    }
}
