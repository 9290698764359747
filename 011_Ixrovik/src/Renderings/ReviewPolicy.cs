using System;

namespace Ixrovik.Renderings
{
    /// <summary>
    /// Who may ask for a source their account cannot read: administrators may always; otherwise
    /// review is kept to the owner of their own sandbox rendering. Published renderings are never
    /// reviewable this way.
    /// </summary>
    public static class ReviewPolicy
    {
        /// <summary>
        /// Owner and viewer are compared trimmed and case-insensitively, so "Ann " matches "ann". A
        /// blank owner or viewer never matches, and outside a sandbox only administrators pass.
        /// </summary>
        public static bool CanReview(bool isAdministrator, bool sandbox, string owner, string viewer)
            => isAdministrator || (sandbox && !string.IsNullOrWhiteSpace(owner)
                && !string.IsNullOrWhiteSpace(viewer) && string.Equals(owner.Trim(), viewer.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
