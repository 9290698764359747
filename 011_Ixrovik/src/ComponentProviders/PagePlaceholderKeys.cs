/*
 * Works out which placeholder keys belong to a page, either as root placeholders of the provider
 * or as placeholders of a page component, and which component owns each. Key comparisons are
 * ordinal and case-sensitive, and null lists from the provider count as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.ComponentProviders
{
    /// <summary>
    /// Resolves the page-scoped placeholder keys owned by a provider.
    /// </summary>
    internal static class PagePlaceholderKeys
    {
        internal static bool IsOfPage(IComponentsProvider provider, string key)
        {
            // Checks roots first; ownership is only searched when the key is not a root.
            return IsRoot(provider, key) || OwnerOf(provider, key) != null;
        }

        internal static bool IsRoot(IComponentsProvider provider, string key)
        {
            return (provider.GetRootPlaceholders() ?? new List<string>())
                .Any(candidate => string.Equals(candidate, key, StringComparison.Ordinal));
        }

        internal static ComponentData OwnerOf(IComponentsProvider provider, string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            // Providers without IPageComponentCollectionProvider yield no owner for any key.
            var components = (provider as IPageComponentCollectionProvider)?.GetPageComponents();
            if (components == null)
                return null;

            // Returns the first component listing the key; exceptions from GetPlaceholders
            // propagate here.
            return components.FirstOrDefault(component => component != null &&
                (provider.GetPlaceholders(component.Id) ?? new List<string>())
                .Any(candidate => string.Equals(candidate, key, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Roots come first with a null owner, then component keys; a key seen earlier is skipped,
        /// so a key that is both root and child keeps the null owner.
        /// </summary>
        internal static List<(string Key, string OwnerId)> Of(
            IComponentsProvider provider,
            IEnumerable<ComponentData> components)
        {
            var result = new List<(string Key, string OwnerId)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var root in provider.GetRootPlaceholders() ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(root) || !seen.Add(root)) continue;
                result.Add((root, null));
            }

            foreach (var component in components ?? Enumerable.Empty<ComponentData>())
            {
                if (component == null || string.IsNullOrWhiteSpace(component.Id)) continue;

                List<string> keys;
                // A component whose placeholders cannot be read is skipped instead of failing the
                // whole list.
                try
                {
                    keys = provider.GetPlaceholders(component.Id);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    continue;
                }

                foreach (var key in keys ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(key) || !seen.Add(key)) continue;
                    result.Add((key, component.Id));
                }
            }

            return result;
        }
    }
}
