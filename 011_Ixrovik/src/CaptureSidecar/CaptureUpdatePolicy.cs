using System;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// How a capture worker updates itself: "automatic" installs a newer release on its own, "manual"
    /// only reports it.
    /// </summary>
    internal static class CaptureUpdatePolicy
    {
        public const string Automatic = "automatic";

        public const string Manual = "manual";

        public static bool IsKnown(string policy)
        {
            var trimmed = policy?.Trim();
            return string.Equals(trimmed, Automatic, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, Manual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A known policy in lower case; anything else is <see cref="Automatic"/>.</summary>
        public static string Normalize(string policy)
        {
            return IsKnown(policy) ? policy.Trim().ToLowerInvariant() : Automatic;
        }
    }
}
