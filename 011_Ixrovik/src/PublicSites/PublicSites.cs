using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.PublicSites
{
    // One declared public site. The candidate is the shared shape the
    // path-matching rule works over, whichever origin declared it.
    public class PublicSiteCandidate
    {
        public string Name { get; set; }
        public string RootPath { get; set; }
        public string StartItem { get; set; }
        public string Language { get; set; }
        public string AdditionalLanguages { get; set; }
        public string Database { get; set; }
        public string Store { get; set; }         // the store holding this site's content tree
        public Guid? RootItemId { get; set; }     // the root item, when one is known
        public bool IsInternal { get; set; }

        // Reverse-resolution fields: how a published URL is built from an item.
        public string Scheme { get; set; }
        public string HostName { get; set; }
        public string TargetHostName { get; set; }
        public string Port { get; set; }
        public string ExternalPort { get; set; }
        public string LanguageEmbedding { get; set; }
        public string LanguageLocation { get; set; }

        // Publishing-surface sites are preferred when more than one matches equally.
        public bool IsPublishingTarget { get; set; }

        /// <summary>
        /// Always lists the primary language first when one is set, then the additional ones;
        /// duplicates are dropped case-insensitively, so "nl-NL" and "nl-nl" count once.
        /// </summary>
        public IReadOnlyList<string> Languages => SplitLanguages((Language ?? "") + "|" + (AdditionalLanguages ?? ""));

        /// <summary>
        /// Accepts both '|' and ',' as separators. Blank and whitespace-only pieces are dropped, so
        /// null or "" gives an empty list. For example, "nl-NL, en-GB|nl-nl" gives [nl-NL, en-GB].
        /// </summary>
        public static IReadOnlyList<string> SplitLanguages(string raw)
        {
            return (raw ?? "")
                .Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    // The result of the content item -> site identity step.
    public class PublicSiteMatch
    {
        public PublicSiteCandidate Site { get; set; }
        public string ItemPath { get; set; }
        public string Language { get; set; }
        public bool LanguageMatched { get; set; }
        /// <summary>
        /// Names are distinct, case-insensitively, and skip candidates without a name. The list
        /// holds every candidate passed in, including internal sites and ones outside the tree.
        /// </summary>
        public IReadOnlyCollection<string> KnownSiteNames { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();

        public bool IsKnownSite(string name)
        {
            // Null or empty never counts as known, even if a candidate had an empty name.
            return !string.IsNullOrEmpty(name) && KnownSiteNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        }
    }

    // The shared content item -> site rule:
    //
    //   A site matches when its content root lies in the managed content tree
    //   and contains the item. Sites that declare the item's language are
    //   preferred; among them the most specific root wins.
    public static class PublicSiteMatcher
    {
        // The classic content tree under the application root.
        public static string ContentTreeRoot { get; set; }

        public static bool IsInContentTree(string path)
        {
            return PathIsUnder(ContentTreeRoot, path);
        }

        // Store-aware containment: with a named store, the managed tree is that
        // store's own Content root rather than the classic content tree.
        public static bool IsInContentTree(string store, string path)
        {
            // Without a store the classic tree applies, so the same path can be in the tree under
            // one store and out of it under another.
            if (string.IsNullOrWhiteSpace(store)) return IsInContentTree(path);
            // Checked after the store test, because a blank path with no store still goes through
            // PathIsUnder, which also returns false.
            if (string.IsNullOrWhiteSpace(path)) return false;
            // When the store has no Content root, any non-blank path is treated as inside.
            var root = StorePlaces.Of(store, StorePlace.Content);
            return root == null || PathIsUnder(root, path);
        }

        // The managed tree a store maps to; the classic tree without a store.
        public static string ContentTreeRootOf(string store)
        {
            // May return null for a store without a Content root; callers use null to mean the
            // store must be named.
            return string.IsNullOrWhiteSpace(store)
                ? ContentTreeRoot
                : StorePlaces.Of(store, StorePlace.Content);
        }

        public static bool PathIsUnder(string root, string path)
        {
            // A blank root never contains anything, so an unset ContentTreeRoot leaves every path
            // outside the classic tree.
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false;
            root = root.TrimEnd('/');
            // The check requires "/" after the root so that /a/site does not contain /a/site2. The
            // path's own trailing slash is ignored only for the equality test.
            return string.Equals(root, path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        // Exact mode pins a named site when its root covers the item. Otherwise
        // (and when a pin does not cover the item) the path rule picks the
        // longest-prefix candidate among the eligible sites that declare the
        // item's language.
        public static PublicSiteMatch FindSite(
            IEnumerable<PublicSiteCandidate> candidates,
            string itemPath,
            string language,
            string requestedSiteName,
            SiteSelectionMode mode)
        {
            // Null candidates behave as an empty list. The result then has no site and one
            // warning.
            var all = (candidates ?? Enumerable.Empty<PublicSiteCandidate>()).ToList();
            var match = new PublicSiteMatch
            {
                ItemPath = itemPath,
                Language = language,
                KnownSiteNames = all.Select(s => s.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            };

            // Internal sites and roots outside their store's managed tree are never picked, even
            // in Exact mode.
            var eligible = all.Where(s => !s.IsInternal && IsInContentTree(s.Store, s.RootPath) && PathIsUnder(s.RootPath, itemPath)).ToList();

            if (mode == SiteSelectionMode.Exact && !string.IsNullOrWhiteSpace(requestedSiteName))
            {
                // A pin is honoured only if that site is eligible. Otherwise matching falls
                // through to the path rule, with a warning.
                match.Site = eligible.FirstOrDefault(s => string.Equals(s.Name, requestedSiteName, StringComparison.OrdinalIgnoreCase));
                if (match.Site == null)
                {
                    match.Warnings.Add("Requested site '" + requestedSiteName + "' is not a content site containing this item; using the best matching site.");
                }
            }

            if (match.Site == null)
            {
                // A null language matches no site, so the pool becomes every eligible site.
                var withLanguage = eligible.Where(s => s.Languages.Contains(language, StringComparer.OrdinalIgnoreCase)).ToList();
                // When no eligible site declares the language, matching falls back to the path
                // alone. LanguageMatched then reports false.
                var pool = withLanguage.Count > 0 ? withLanguage : eligible;
                // Ranks by the longest root first; publishing targets then win ties. "website"
                // sorts after other names (false before true), and the name decides last. For
                // example, /c/site/en (11 chars) beats /c/site (7).
                match.Site = pool
                    .OrderByDescending(s => s.RootPath.TrimEnd('/').Length)
                    .ThenByDescending(s => s.IsPublishingTarget)
                    .ThenBy(s => string.Equals(s.Name, "website", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }

            // This is computed from the site actually chosen, so a pinned Exact site may also fail
            // to match the language.
            match.LanguageMatched = match.Site?.Languages.Contains(language, StringComparer.OrdinalIgnoreCase) == true;
            if (match.Site == null)
            {
                match.Warnings.Add("No content site contains this item; a published URL cannot be built.");
            }
            else if (!match.LanguageMatched)
            {
                match.Warnings.Add("Site '" + match.Site.Name + "' does not declare language '" + language + "'; using its path match.");
            }

            // Only reachable when no more specific or better-ranked site covered the item, because
            // "website" is ranked last among equal roots.
            if (match.Site != null && string.Equals(match.Site.Name, "website", StringComparison.OrdinalIgnoreCase))
            {
                match.Warnings.Add("Only the default 'website' site contains this item; publish or register the site definition so its host, language and URL rules apply.");
            }

            return match;
        }

        // Picks the mapping entry for an item under the matched site: an entry
        // whose root contains the item (or that names the matched site without
        // a root) and whose own languages, when it has any, admit the language.
        // Most specific root wins, then entries with a language restriction;
        // ties resolve by name.
        public static T SelectMapping<T>(IEnumerable<T> entries, PublicSiteCandidate matchedSite, string itemPath, string language)
            where T : PublicSiteEntry
        {
            // Returns null, not a default entry, when no site was matched.
            if (matchedSite == null) return null;
            return entries
                .Where(e => e.IsUsable
                    && (string.IsNullOrEmpty(e.SiteName) || string.Equals(e.SiteName, matchedSite.Name, StringComparison.OrdinalIgnoreCase))
                    && (PathIsUnder(e.RootPath, itemPath) || (!string.IsNullOrEmpty(e.SiteName) && string.IsNullOrEmpty(e.RootPath)))
                    && (!e.HasLanguageRestriction || e.Languages.Contains(language, StringComparer.OrdinalIgnoreCase)))
                .OrderByDescending(e => (string.IsNullOrEmpty(e.RootPath) ? matchedSite.RootPath : e.RootPath).TrimEnd('/').Length)
                .ThenBy(e => e.HasLanguageRestriction ? 0 : 1)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
    }

    // The content -> site step for the descriptor model, through the shared
    // containment and rank rule.
    public class PublicSiteMatchService : IPublicSiteMatchService
    {
        readonly IPublicSiteCandidates _candidates;

        public PublicSiteMatchService(IPublicSiteCandidates candidates)
        {
            _candidates = candidates;
        }

        // The match is shared through the request: every lookup within the
        // request for the same item, mode and site name reuses it.
        public PublicSiteMatch Match(ContentItemDescriptor item, string siteName, SiteSelectionMode mode)
        {
            // Outside a request, HttpContext.Current is null, so each call recomputes the match
            // with no caching.
            var current = System.Web.HttpContext.Current;
            // Every input to FindSite except the candidate set is in the key. Candidates that
            // change within one request are therefore not seen by later lookups.
            var key = "Ixrovik.PublicSiteMatch:" + item.StoreId + ":" + item.Path + ":" + item.LanguageName + ":" + mode + ":" + siteName;
            if (current?.Items[key] is PublicSiteMatch cached) return cached;
            var match = PublicSiteMatcher.FindSite(_candidates.GetSites(item), item.Path, item.LanguageName, siteName, mode);
            if (current != null) current.Items[key] = match;
            return match;
        }
    }

    // The item-matching input: every site the registry and the settings store
    // declare. A declaration naming a different store than the item's is not a match.
    public sealed class ConfiguredPublicSiteCandidates : IPublicSiteCandidates
    {
        readonly IPublicSiteRegistry _registry;
        readonly IPublicSiteSettingsStore _settings;

        public ConfiguredPublicSiteCandidates(IPublicSiteRegistry registry, IPublicSiteSettingsStore settings)
        {
            _registry = registry;
            _settings = settings;
        }

        public IReadOnlyList<PublicSiteCandidate> GetSites(ContentItemDescriptor item)
        {
            // Registry and settings entries are concatenated without deduplication, so both
            // origins can yield the same name.
            return _registry.GetEntries().Concat(_settings.GetEntries())
                .Where(entry => entry.IsUsable
                    && PublicSiteMatcher.IsInContentTree(PublicSiteStores.TreeStoreOf(entry), entry.RootPath)
                    && (item == null || PublicSiteStores.Maps(entry, item.StoreId)))
                .Select(entry => new PublicSiteCandidate
                {
                    Name = string.IsNullOrWhiteSpace(entry.SiteName) ? entry.Name : entry.SiteName,
                    RootPath = entry.RootPath,
                    Language = entry.Languages.FirstOrDefault() ?? item?.LanguageName,
                    AdditionalLanguages = string.Join("|", entry.Languages.Skip(1)),
                    Database = item?.StoreId ?? PublicSiteStores.Of(entry.Store),
                    Store = PublicSiteStores.TreeStoreOf(entry),
                    // The settings origin knows the root item's id.
                    RootItemId = entry is PublicSiteSettingsEntry settingsEntry && settingsEntry.RootItemId != Guid.Empty
                        ? settingsEntry.RootItemId
                        : (Guid?)null
                }).ToList();
        }
    }
}
