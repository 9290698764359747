/*
 * Static helpers that editing-host resolvers share. They locate a site's context, root item and
 * settings roots, and find an item that carries an application URL field. They turn a written
 * rendering-host reference into a content item and build an EditingHostSelection from that item's
 * fields. Field reads try each exact name first and then any field whose name matches after case
 * and punctuation are ignored. Errors thrown by store reads in GetFieldValue and GetChildren
 * become null or an empty sequence, so callers only have to handle missing results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Sites;
using Ixrovik.Utils;

namespace Ixrovik.UrlProviders
{
    public static class EditingHostResolverUtilities
    {
        /// <summary>
        /// GetFieldValue tries these names in array order, so when several are filled the earliest
        /// listed one supplies the value; the same holds for the two arrays below.
        /// </summary>
        public static readonly string[] ApplicationUrlFieldNames =
        {
            "ServerSideRenderingEngineApplicationUrl",
            "Server side rendering engine application URL",
            "ApplicationUrl",
            "Application URL"
        };

        public static readonly string[] EndpointUrlFieldNames =
        {
            "ServerSideRenderingEngineEndpointUrl",
            "Server side rendering engine endpoint URL",
            "EndpointUrl",
            "Endpoint URL"
        };

        public static readonly string[] ConfigurationUrlFieldNames =
        {
            "ServerSideRenderingEngineConfigurationUrl",
            "Server side rendering engine configuration URL",
            "ConfigurationUrl",
            "Configuration URL"
        };

        // Fixed, well-known name of the master store.
        public const string MasterDatabaseName = "master";

        // Where a store keeps its rendering hosts.
        public static string RenderingHostsRootOf(string storeId)
        {
            // The trailing slash is trimmed so that ResolveRenderingHostItem can append "/" plus a
            // name without doubling the separator.
            return StorePlaces.Of(storeId, StorePlace.RenderingHosts)?.TrimEnd('/');
        }

        public static string MasterStoreId()
        {
            // May return null; GetSiteRootItem then gives up before resolving anything.
            return ContractBrowseTree.StoreIdNamed(MasterDatabaseName);
        }

        /// <summary>
        /// A site name that resolves wins outright. A name that is unknown falls through to the
        /// place, which is resolved with the page's locale. With no usable name and a null place
        /// the result is null.
        /// </summary>
        public static SiteDescriptor ResolveSiteContext(ContentRef page, string place, string siteName)
        {
            if (!string.IsNullOrWhiteSpace(siteName))
            {
                var byName = AmbientSites.GetByName(siteName);
                if (byName != null)
                {
                    return byName;
                }
            }

            if (place == null)
            {
                return null;
            }

            return SiteUtils.ResolveSite(place, page?.Locale);
        }

        public static ContentStub GetSiteRootItem(ContentRef page, string place, string siteName)
        {
            var storeId = MasterStoreId();
            if (storeId == null)
            {
                return null;
            }

            // The site's stored root path is tried first. The page's own ancestry is consulted
            // only when that path is blank or does not resolve to an item.
            var siteContext = ResolveSiteContext(page, place, siteName);
            var cachedRootPath = GetRootPath(siteContext);
            if (!string.IsNullOrWhiteSpace(cachedRootPath))
            {
                var cachedRoot = DescribePath(storeId, cachedRootPath);
                if (cachedRoot != null)
                {
                    return cachedRoot;
                }
            }

            if (page == null)
            {
                return null;
            }

            // The page is described in the master store by its item id and locale, not in
            // page.StoreId.
            var pageItem = ContractStructureReads.Describe(storeId, page.ItemId, page.Locale);
            if (pageItem == null)
            {
                return null;
            }

            // The path comparison is purely textual.
            return FindBestSiteRootAncestor(storeId, pageItem);
        }

        /// <summary>
        /// Collects the site root if it is itself named as a settings root, then its direct
        /// children that are. When none match, the root alone is used. For root "Home" with
        /// children "Settings" and "Data" the result is [Settings]; with neither child the result
        /// is [Home].
        /// </summary>
        public static IEnumerable<ContentStub> GetSiteSettingsRoots(ContentStub siteRoot)
        {
            if (siteRoot == null)
            {
                return Enumerable.Empty<ContentStub>();
            }

            var roots = new List<ContentStub>();

            if (IsSettingsRootItem(siteRoot))
            {
                roots.Add(siteRoot);
            }

            roots.AddRange(GetChildren(siteRoot).Where(IsSettingsRootItem));

            if (roots.Count == 0)
            {
                roots.Add(siteRoot);
            }

            // DistinctItems drops repeats by item id and keeps the first occurrence, so the root
            // stays ahead of any child with the same id.
            return DistinctItems(roots);
        }

        /// <summary>
        /// Looks one level deep only: the root first, then its direct children in listing order. It
        /// returns the first of these with a non-blank value in any of the given fields.
        /// </summary>
        public static ContentStub FindItemWithAnyFieldValue(ContentStub root, params string[] fieldNames)
        {
            if (root == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(GetFieldValue(root.Reference, fieldNames)))
            {
                return root;
            }

            return GetChildren(root).FirstOrDefault(
                item => !string.IsNullOrWhiteSpace(GetFieldValue(item.Reference, fieldNames)));
        }

        public static ContentStub ResolveRenderingHostItem(string storeId, string selectedHostValue)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return null;
            }

            // Classify both picks the branch and hands back the trimmed, normalized text that each
            // branch looks up.
            var kind = RenderingHostReferenceLogic.Classify(selectedHostValue, out var normalizedReference);
            switch (kind)
            {
                case RenderingHostReferenceLogic.ReferenceKind.Empty:
                    return null;
                case RenderingHostReferenceLogic.ReferenceKind.Id:
                    // The id is already in braced, uppercased form here. An empty GUID is
                    // rejected, and the item is described in the store's default locale.
                    var id = TryParseId(normalizedReference);
                    return id.HasValue && id.Value != Guid.Empty
                        ? ContractStructureReads.Describe(storeId, id.Value, ContractStructureReads.DefaultLocaleOf(storeId))
                        : null;
                case RenderingHostReferenceLogic.ReferenceKind.AbsolutePath:
                    return DescribePath(storeId, normalizedReference);
                default:
                    // A bare name or relative path is looked up under the store's rendering-hosts
                    // root. If that root does not resolve, nothing is returned.
                    var rootPath = RenderingHostsRootOf(storeId);
                    var root = rootPath == null ? null : DescribePath(storeId, rootPath);
                    if (root == null)
                    {
                        return null;
                    }

                    // Tried first as a path, so "Group/Default" resolves to the nested item. The
                    // name comparison below only covers the root and its direct children.
                    var direct = DescribePath(storeId, rootPath + "/" + normalizedReference);
                    if (direct != null)
                    {
                        return direct;
                    }

                    // The root itself is a candidate, so a reference naming the root returns it.
                    // Matching compares either Name or DisplayName and ignores case.
                    return new[] { root }
                        .Concat(GetChildren(root))
                        .FirstOrDefault(
                            item => string.Equals(item.Name, normalizedReference, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(item.DisplayName, normalizedReference,
                                        StringComparison.OrdinalIgnoreCase));
            }
        }

        public static EditingHostSelection CreateSelectionFromRenderingHostItem(
            ContentStub renderingHostItem,
            string source)
        {
            return renderingHostItem == null
                ? null
                : CreateSelectionFromFieldItem(renderingHostItem, source, renderingHostItem.Name);
        }

        public static EditingHostSelection CreateSelectionFromFieldItem(
            ContentStub item,
            string source,
            string name = null)
        {
            if (item == null)
            {
                return null;
            }

            var reference = item.Reference;
            // Only the application URL is required, and it must be an absolute http or https URI.
            // Endpoint and configuration values are copied as read and may be null.
            if (!TryCreateApplicationUri(
                    GetFieldValue(reference, ApplicationUrlFieldNames),
                    out var applicationUri))
            {
                return null;
            }

            return new EditingHostSelection
            {
                Name = string.IsNullOrWhiteSpace(name) ? item.Name : name,
                ApplicationUrl = NormalizeApplicationUrl(applicationUri),
                EndpointUrl = GetFieldValue(reference, EndpointUrlFieldNames),
                ConfigurationUrl = GetFieldValue(reference, ConfigurationUrlFieldNames),
                Source = source
            };
        }

        /// <summary>
        /// Works in two passes. First each non-blank name is looked up directly, in order, and the
        /// first non-blank value is returned trimmed. Then every field of the item is scanned in
        /// field order for a loose name match. Any exception along the way yields null.
        /// </summary>
        public static string GetFieldValue(ContentRef reference, params string[] fieldNames)
        {
            if (reference == null || fieldNames == null || fieldNames.Length == 0)
            {
                return null;
            }

            try
            {
                foreach (var fieldName in fieldNames.Where(name => !string.IsNullOrWhiteSpace(name)))
                {
                    var value = ContractStructureReads
                        .FieldValueOf(reference.StoreId, reference.ItemId, reference.Locale, fieldName)
                        ?.CanonicalValue;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }

                var fields = ContractStructureReads.FieldsOf(reference.StoreId, reference.ItemId, reference.Locale);
                if (fields == null)
                {
                    return null;
                }

                foreach (var field in fields)
                {
                    if (field == null || string.IsNullOrWhiteSpace(field.CanonicalValue))
                    {
                        continue;
                    }

                    // A field "application_url" matches the name "Application URL" here, because
                    // both reduce to "applicationurl" once case and non-alphanumerics are ignored.
                    if (fieldNames.Any(fieldName => FieldNameEquals(field.Name, fieldName)))
                    {
                        return field.CanonicalValue.Trim();
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        public static ContentRef ReferenceOf(ContentItemDescriptor item)
        {
            // A reference needs a non-empty id, store id and language name. When one is missing
            // the result is null rather than a partial reference, and the version is always pinned
            // to VersionSelector.Current.
            return item == null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.StoreId)
                       || string.IsNullOrWhiteSpace(item.LanguageName)
                ? null
                : new ContentRef(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current);
        }

        public static bool TryCreateApplicationUri(string value, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsedUri))
            {
                return false;
            }

            if (!string.Equals(parsedUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(parsedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            uri = parsedUri;
            return true;
        }

        public static string NormalizeApplicationUrl(Uri uri)
        {
            return uri == null ? null : uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        private static string GetRootPath(SiteDescriptor siteContext)
        {
            if (siteContext == null)
            {
                return null;
            }

            // The site's "rootPath" entry is preferred; the RootPath property is used only when
            // that entry is blank.
            var cachedRootPath = siteContext["rootPath"];
            return string.IsNullOrWhiteSpace(cachedRootPath)
                ? siteContext.RootPath
                : cachedRootPath;
        }

        private static ContentStub FindBestSiteRootAncestor(
            string storeId, ContentStub pageItem)
        {
            var pagePath = pageItem.Place ?? string.Empty;

            // The longest matching root path wins. For page place "/content/a/home/x" with site
            // roots "/content/a" and "/content/a/home", the latter is chosen.
            var bestSite = AmbientSites.All
                .Where(
                    site => !string.IsNullOrWhiteSpace(site.RootPath) &&
                            pagePath.StartsWith(site.RootPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(site => site.RootPath.Length)
                .FirstOrDefault();

            return bestSite == null
                ? null
                : DescribePath(storeId, bestSite.RootPath);
        }

        // Describes an item located by absolute path.
        private static ContentStub DescribePath(string storeId, string path)
        {
            // The path is first turned into a reference, then described using that reference's
            // store and locale. A path that does not resolve gives null.
            var reference = ContractStructureReads.ResolvePath(storeId, path, null);
            return reference == null
                ? null
                : ContractStructureReads.Describe(reference.StoreId, reference.ItemId, reference.Locale);
        }

        // Site settings roots are named this way.
        private static readonly string[] SettingsRootNames = { "Settings", "JSS App", "Headless Settings" };

        private static bool IsSettingsRootItem(ContentStub item)
        {
            // Matching uses the item's Name only, ignoring case; display names are not compared.
            return item != null &&
                   SettingsRootNames.Any(name => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<ContentStub> GetChildren(ContentStub item)
        {
            if (item == null)
            {
                return Enumerable.Empty<ContentStub>();
            }

            try
            {
                var reference = item.Reference;
                // The asynchronous child listing is waited on synchronously. A null listing, a
                // null item or any exception gives an empty sequence, and null children are
                // filtered out.
                var children = ListingBridge.Wait(ContractStructureReads.ChildrenAsync(
                    reference.StoreId, reference.ItemId, reference.Locale));
                return children
                    ?.Where(child => child != null)
                    .ToList() as IEnumerable<ContentStub> ?? Enumerable.Empty<ContentStub>();
            }
            catch
            {
                return Enumerable.Empty<ContentStub>();
            }
        }

        /// <summary>
        /// Matches a hyphenated 8-4-4-4-12 hex GUID, with optional braces, anywhere inside a longer
        /// string.
        /// </summary>
        private static readonly Regex BracedGuidRegex = new Regex(
            "\\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\\}?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static Guid? TryParseId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            // The whole trimmed value is tried first. Only if that fails is the untrimmed value
            // searched for an embedded GUID, so "id={…}" still yields its GUID.
            if (Guid.TryParse(trimmed, out var parsed))
            {
                return parsed;
            }

            var match = BracedGuidRegex.Match(value);
            return match.Success && Guid.TryParse(match.Value, out var bracedGuid)
                ? bracedGuid
                : (Guid?)null;
        }

        private static bool FieldNameEquals(string currentName, string expectedName)
        {
            if (string.IsNullOrWhiteSpace(currentName) || string.IsNullOrWhiteSpace(expectedName))
            {
                return false;
            }

            // An exact case-insensitive comparison is tried before the letters-and-digits
            // comparison. A blank name on either side never matches.
            return string.Equals(currentName, expectedName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(
                       NormalizeFieldName(currentName),
                       NormalizeFieldName(expectedName),
                       StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeFieldName(string fieldName)
        {
            // Keeps only letters and digits, so "Endpoint URL" becomes "EndpointURL".
            return new string((fieldName ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        }

        private static IEnumerable<ContentStub> DistinctItems(
            IEnumerable<ContentStub> items)
        {
            // Items are deduplicated by Reference.ItemId, which therefore has to be non-null for
            // every item passed in. The method is a lazy iterator, so it does its filtering as the
            // result is enumerated.
            var seen = new HashSet<Guid>();
            foreach (var item in items.Where(item => item != null))
            {
                if (seen.Add(item.Reference.ItemId))
                {
                    yield return item;
                }
            }
        }
    }
}
