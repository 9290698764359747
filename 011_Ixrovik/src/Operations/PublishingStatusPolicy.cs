using System;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Pure publishing-status resolution, shared by the status query and its
    /// tests. Kept free of Sitecore access so every branch order can be
    /// exercised without a database.
    /// </summary>
    public static class PublishingStatusPolicy
    {
        /// <summary>
        /// Resolves the status of the exact current version against the latest
        /// resolver's publishable version and the latest published version.
        /// Branch order matters: a stale publish must surface as
        /// stale-published rather than not-published, and a valid-version check
        /// must precede the published/mismatch pair so a non-publishable
        /// current version never reports as published.
        /// </summary>
        public static (string Status, string Reason) Evaluate(
            int currentVersion,
            int? validVersion,
            int? publishedVersion,
            bool revisionMatches,
            bool nameMatches)
        {
            // No publishable version: a surviving published version is reported as stale before
            // falling to restricted.
            if (!validVersion.HasValue)
            {
                if (publishedVersion.HasValue)
                {
                    return ("stale-published",
                            $"Version {publishedVersion} is still published, but no version is currently publishable.");
                }

                return ("restricted", "No valid version is publishable. Check publish restrictions and workflow.");
            }

            // The current version must be the publishable one before any published comparison is
            // made.
            if (validVersion.Value != currentVersion)
            {
                return ("not-valid-version",
                        $"Current version v{currentVersion} is not the publishable version. Valid version: v{validVersion}.");
            }

            if (!publishedVersion.HasValue)
            {
                return ("not-published", "This item version has not been published yet.");
            }

            // Both values are set here, so this compares the version numbers, e.g. published 3
            // against valid 4 gives version-mismatch.
            if (publishedVersion != validVersion)
            {
                return ("version-mismatch",
                        $"Published version is v{publishedVersion}; current publishable version is v{validVersion}.");
            }

            // Name is checked before revision, so a renamed item reports name-mismatch even when
            // the revision also differs.
            if (!nameMatches)
            {
                return ("name-mismatch", "The published item has a different name.");
            }

            if (!revisionMatches)
            {
                return ("revision-mismatch", "Changes exist that have not been published yet.");
            }

            return ("published", "Published and up to date.");
        }
    }
}
