using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Integrations
{
    /// <summary>
    /// Rules about where sites' roots sit relative to foreign CMS roots.
    /// </summary>
    public static class ContentIntegrationRootRules
    {
        /// <summary>
        /// Whether any site, other than the shell and website sites, has a root that is neither
        /// a foreign CMS root nor lies beneath one. Paths are compared case-insensitively.
        /// </summary>
        public static bool AnyIndependentSite(
            IEnumerable<KeyValuePair<string, string>> siteNameToRootPath,
            IReadOnlyCollection<string> foreignCmsRootPaths)
        {
            // Both collections are required; an empty one is allowed.
            if (siteNameToRootPath == null)
                throw new ArgumentNullException("siteNameToRootPath");
            if (foreignCmsRootPaths == null)
                throw new ArgumentNullException("foreignCmsRootPaths");

            // Blank foreign roots are dropped, since a blank root would normalize to "/" and cover
            // every site.
            var foreignRoots = foreignCmsRootPaths
                .Where(path => !String.IsNullOrWhiteSpace(path))
                .Select(NormalizePath)
                .ToList();

            foreach (var entry in siteNameToRootPath)
            {
                // The shell and website sites are the host's own and are skipped.
                if (String.Equals(entry.Key, "shell", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (String.Equals(entry.Key, "website", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A site with no root path cannot be independent and is skipped.
                if (String.IsNullOrWhiteSpace(entry.Value))
                    continue;

                var rootPath = NormalizePath(entry.Value);
                // The "/" suffix keeps "/sitecore/content2" from counting as beneath
                // "/sitecore/content".
                bool underForeignRoot = foreignRoots.Any(foreignRoot =>
                    String.Equals(rootPath, foreignRoot, StringComparison.OrdinalIgnoreCase)
                    || rootPath.StartsWith(
                        foreignRoot + "/", StringComparison.OrdinalIgnoreCase));
                if (!underForeignRoot)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only trailing slashes and surrounding whitespace are removed; e.g. " /a/b// " becomes
        /// "/a/b".
        /// </summary>
        private static string NormalizePath(string path)
        {
            // A path that is only separators normalizes to "/".
            var normalized = path.Trim().TrimEnd('/');
            return normalized.Length == 0 ? "/" : normalized;
        }
    }
}
