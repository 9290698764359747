/*
 * Normalize reduces a generated link to a site-relative path and query and pulls any sc_lang value
 * out separately; RelativeTo tests such a path against a mapping root and rebases it. Both split
 * strings at '?', '#' and '&' and compare names and paths case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.PublicSites
{
    /// <summary>Turns generated links into site-relative paths and compares them with mapping roots.</summary>
    public static class PublishedPathNormalizer
    {
        /// <summary>
        /// Reduces a link to its path and query, without fragment and without the sc_lang
        /// parameter, which is returned separately.
        /// </summary>
        public static (string PathAndQuery, string Language) Normalize(string linkManagerResult)
        {
            string link = linkManagerResult ?? "";
            Uri absolute;
            // Only http and https links are cut to their path and query; other absolute forms,
            // such as a file URI, pass through as given.
            if (Uri.TryCreate(link, UriKind.Absolute, out absolute))
            {
                if (absolute.Scheme == "http" || absolute.Scheme == "https")
                {
                    link = absolute.PathAndQuery;
                }
            }

            // The fragment is cut before the query is split, so "#top" in "/a?x=1#top" never ends
            // up inside a parameter.
            int fragmentIndex = link.IndexOf('#');
            if (fragmentIndex >= 0)
            {
                link = link.Substring(0, fragmentIndex);
            }

            int queryIndex = link.IndexOf('?');
            string path = queryIndex < 0 ? link : link.Substring(0, queryIndex);
            var parameters = new List<string>();
            string language = null;
            if (queryIndex >= 0)
            {
                // Other parameters keep their escaped form and order; a repeated sc_lang leaves
                // the last value, and a bare "sc_lang" gives "" rather than null.
                foreach (string parameter in link.Substring(queryIndex + 1).Split('&'))
                {
                    string[] pair = parameter.Split(new[] { '=' }, 2);
                    if (string.Equals(Uri.UnescapeDataString(pair[0]), "sc_lang", StringComparison.OrdinalIgnoreCase))
                    {
                        language = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
                    }
                    else
                    {
                        parameters.Add(parameter);
                    }
                }
            }

            // Example: "/a?x=1&sc_lang=de-DE" gives ("/a?x=1", "de-DE"), and "?sc_lang=en" gives
            // ("/", "en").
            return ((string.IsNullOrEmpty(path) ? "/" : path)
                + (parameters.Count > 0 ? "?" + string.Join("&", parameters) : ""), language);
        }

        /// <summary>
        /// The item's path relative to a root path, keeping the item's query; null when the
        /// item does not lie under the root.
        /// </summary>
        public static string RelativeTo(string itemPathAndQuery, string rootPathAndQuery)
        {
            if (itemPathAndQuery == null || rootPathAndQuery == null)
            {
                return null;
            }

            int itemQueryIndex = itemPathAndQuery.IndexOf('?');
            string itemPath = itemQueryIndex < 0 ? itemPathAndQuery : itemPathAndQuery.Substring(0, itemQueryIndex);
            string itemQuery = itemQueryIndex < 0 ? "" : itemPathAndQuery.Substring(itemQueryIndex);
            int rootQueryIndex = rootPathAndQuery.IndexOf('?');
            // The root's query is ignored and trailing slashes are trimmed, so a root of "/"
            // becomes empty and matches every item.
            string rootPath = (rootQueryIndex < 0 ? rootPathAndQuery : rootPathAndQuery.Substring(0, rootQueryIndex)).TrimEnd('/');

            if (rootPath.Length == 0)
            {
                return (string.IsNullOrEmpty(itemPath) ? "/" : itemPath) + itemQuery;
            }

            // Root "/home" and item "/Home/?a=1" give "/?a=1".
            if (string.Equals(itemPath.TrimEnd('/'), rootPath, StringComparison.OrdinalIgnoreCase))
            {
                return "/" + itemQuery;
            }

            // The required slash keeps "/homepage" from matching root "/home"; "/home/about?x"
            // gives "/about?x".
            if (itemPath.StartsWith(rootPath + "/", StringComparison.OrdinalIgnoreCase))
            {
                return itemPath.Substring(rootPath.Length) + itemQuery;
            }

            return null;
        }
    }
}
