using System;

namespace Ixrovik.Renderings
{
    /// <summary>
    /// One AI check, stored under the approval hash of the code it reviewed.
    /// </summary>
    public sealed class StoredRenderingAiCheck
    {
        /// <summary>
        /// Key of the stored check. One stored check per approval hash.
        /// </summary>
        public string ApprovalHash { get; set; }

        public Guid RenderingId { get; set; }

        public string ModelName { get; set; }

        public RenderingAiCheckReport Report { get; set; }

        /// <summary>
        /// Sums over both attempts when a retry happened.
        /// </summary>
        public int? InputTokens { get; set; }

        public int? OutputTokens { get; set; }

        /// <summary>What the check cost.</summary>
        public decimal? Cost { get; set; }

        /// <summary>
        /// Covers both attempts and any wait for a free slot, measured from just before the first
        /// attempt.
        /// </summary>
        public int? DurationMs { get; set; }

        /// <summary>
        /// Empty string when no user was given.
        /// </summary>
        public string CheckedBy { get; set; }

        public DateTime CheckedAtUtc { get; set; }
    }

    /// <summary>A person approving despite the AI check's high findings.</summary>
    public sealed class RenderingAiCheckOverride
    {
        public string OverriddenBy { get; set; }

        public DateTime OverriddenAtUtc { get; set; }

        public string Reason { get; set; }
    }
}
