/*
 * Resolves icon paths, binds JSON request bodies for MVC actions, finds the nearest ancestor page
 * that declares a layout, and maps a page request to a site and an exact content row. The request
 * path runs as follows: the public ResolvePage validates the request, then ResolveSite chooses a
 * site by name, then by host, then falls back to "website". The static ResolvePage then reads the
 * row by item id through RowAt, or by path through ResolvePageByPath. Exact filters every row
 * against the requested store, language and version, and RefineSiteContext may swap the site to
 * the one owning the row's place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik
{
    internal static class ItemIconUrlPolicy
    {
        /// <summary>
        /// The theme-folder prefix is tested before the absolute-path test, so an icon under that
        /// folder is re-resolved even if it is rooted. For example, folder "/themes/" and icon
        /// "/themes/app/x.png" call resolveThemeIcon("app/x.png", large).
        /// </summary>
        public static string Resolve(string icon, bool large, Func<string, bool, string> resolveThemeIcon, string standardThemeFolder = null)
        {
            if (string.IsNullOrEmpty(icon))
            {
                // Null or empty input is returned unchanged, and the delegate is never called.
                return icon;
            }
            if (!string.IsNullOrEmpty(standardThemeFolder) &&
                icon.StartsWith(standardThemeFolder, StringComparison.OrdinalIgnoreCase))
            {
                return resolveThemeIcon(icon.Substring(standardThemeFolder.Length), large);
            }
            if (icon.StartsWith("/", StringComparison.Ordinal) || Uri.TryCreate(icon, UriKind.Absolute, out _))
            {
                return icon;
            }
            // A tilde-prefixed icon only gets a leading slash prepended; any other relative name
            // goes to the theme resolver with the large flag.
            return icon.StartsWith("~", StringComparison.Ordinal) ? "/" + icon : resolveThemeIcon(icon, large);
        }
    }

    public class ItemSerializationContext
    {
    }

    public class ItemSerializer
    {
        public ItemSerializer(IEditorItemModelBuilder modelBuilder, Ixrovik.EditorModel.EditorItemPayloadWriter payloadWriter, Ixrovik.Operations.AgentLookupOptions lookupOptions = null)
        {
        }
    }

    /// <summary>
    /// GetBinder hands out a new binder on each call; the binder holds no state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
    public class JsonModelBinderAttribute : System.Web.Mvc.CustomModelBinderAttribute
    {
        public override System.Web.Mvc.IModelBinder GetBinder()
        {
            return new JsonModelBinder();
        }

        private sealed class JsonModelBinder : System.Web.Mvc.IModelBinder
        {
            public object BindModel(System.Web.Mvc.ControllerContext controllerContext, System.Web.Mvc.ModelBindingContext bindingContext)
            {
                if (bindingContext == null)
                {
                    throw new ArgumentNullException("bindingContext");
                }
                System.Web.HttpRequestBase request = controllerContext.HttpContext.Request;
                // This is a substring test, so "application/json; charset=utf-8" passes. A missing
                // Content-Type counts as empty and yields null.
                if (!(request.ContentType ?? "").Contains("application/json"))
                {
                    return null;
                }
                // The stream is rewound because something earlier in the request may already have
                // read it; without this, ReadToEnd could return an empty string.
                request.InputStream.Position = 0;
                string body;
                using (var reader = new System.IO.StreamReader(request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                // A blank body binds to null without adding a model error.
                if (string.IsNullOrWhiteSpace(body))
                {
                    return null;
                }
                try
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject(body, bindingContext.ModelType);
                }
                catch (Newtonsoft.Json.JsonException exception)
                {
                    // Parse failures become a ModelState error under the model name, so
                    // ModelState.IsValid turns false and the action still runs with a null model
                    // instead of an exception.
                    bindingContext.ModelState.AddModelError(
                        bindingContext.ModelName,
                        "Invalid JSON: " + exception.Message);
                    return null;
                }
            }
        }
    }

    public sealed class NullSettingsDiscovery : ISettingsDiscovery
    {
        public System.Collections.Generic.IReadOnlyList<Ixrovik.Content.ContentItemDescriptor> GetSettingsItems(string settingsName, Ixrovik.Content.ContentItemDescriptor contextItem)
        {
            // A new empty list is returned for every input, never null.
            return new System.Collections.Generic.List<Ixrovik.Content.ContentItemDescriptor>();
        }
    }

    /// <summary>Marks controller classes or actions that deliberately disable cache downgrade protection.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public sealed class OwnsResponseCachingAttribute : Attribute
    {
    }

    public class PageItemLookup : IPageItemLookup, IDeletedPageItemLookup
    {
        /// <summary>
        /// Returns null for null input, the item itself when it declares a layout, null for a root
        /// or self-parented item, and otherwise the nearest page found by climbing from its parent.
        /// </summary>
        public Ixrovik.Content.ContentItemDescriptor FindPageItem(Ixrovik.Content.ContentItemDescriptor item)
        {
            if (item == null)
            {
                return null;
            }
            if (IsPageItem(item))
            {
                return item;
            }
            // An empty parent, or a parent equal to the item's own id, leaves no ancestor to
            // climb.
            if (item.ParentId == Guid.Empty || item.ParentId == item.Id)
            {
                return null;
            }
            return Ixrovik.Content.PageDescriptors.Of(FindPageRow(item.StoreId, item.ParentId, item.LanguageName, null));
        }

        /// <summary>Find the nearest item, itself or an ancestor, that declares a layout.</summary>
        public Ixrovik.Operations.ContractRow FindPageRow(string storeId, Guid itemId, string locale, int? version)
        {
            Ixrovik.Operations.ContractRow row = Ixrovik.Operations.ContractRowReads.Describe(storeId, itemId, locale, version);
            if (row == null)
            {
                return null;
            }
            // The visited set ends a cyclic chain: for A→B→A, the second Add of A returns false
            // and the method returns null.
            var visited = new System.Collections.Generic.HashSet<Guid>();
            Ixrovik.Content.Contracts.ContentStub current = row.Stub;
            while (current != null && visited.Add(current.Reference.ItemId))
            {
                if (IsPage(current))
                {
                    // A match on the starting stub returns the original row with its requested
                    // version; an ancestor gets a new row built by RowOf.
                    return current == row.Stub ? row : RowOf(current);
                }
                current = current.Parent == null ? null : DescribeLevel(current.Parent);
            }
            return null;
        }

        /// <summary>
        /// Any failure to read the presentation counts as "not a page", so the climb moves on to
        /// the next ancestor.
        /// </summary>
        private static bool IsPage(Ixrovik.Content.Contracts.ContentStub stub)
        {
            try
            {
                return Ixrovik.Operations.ContractPublishReads.PresentationOf(stub.Reference)?.HasLayout ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Ixrovik.Content.Contracts.ContentStub DescribeLevel(Ixrovik.Content.Contracts.ContentRef parent)
        {
            try
            {
                return Ixrovik.Operations.ContractPublishReads.Describe(parent);
            }
            catch (Exception)
            {
                // A malformed parent reference terminates the climb without
                // discarding the controller's fallback.
                return null;
            }
        }

        private static Ixrovik.Operations.ContractRow RowOf(Ixrovik.Content.Contracts.ContentStub stub)
        {
            // The version is the ancestor's persisted version, or 0 when it has none.
            return new Ixrovik.Operations.ContractRow(stub, Ixrovik.Operations.ContractPublishReads.PersistedVersionOf(stub) ?? 0);
        }

        /// <summary>
        /// A deleted item cannot be read back, so the climb starts at its captured parent. A
        /// snapshot that declares a layout returns null here, because the deleted item itself is
        /// the page.
        /// </summary>
        public Ixrovik.Operations.ContractRow FindPageRow(Ixrovik.Changes.ContentDeletionSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }
            Ixrovik.Content.ContentItemDescriptor item = snapshot.Item;
            if (snapshot.HasLayout)
            {
                return null;
            }
            // This check follows the layout check, so a page snapshot needs no store, but an
            // ancestor climb does, since every ancestor read is keyed by store.
            if (string.IsNullOrWhiteSpace(item.StoreId))
            {
                throw new InvalidOperationException("A captured deletion requires its owning store to resolve ancestors.");
            }
            if (item.ParentId == Guid.Empty || item.ParentId == item.Id)
            {
                return null;
            }
            return FindPageRow(item.StoreId, item.ParentId, item.LanguageName, null);
        }

        public Ixrovik.Content.ContentItemDescriptor FindPageItem(Ixrovik.Changes.ContentDeletionSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }
            if (snapshot.HasLayout)
            {
                return snapshot.Item;
            }
            return Ixrovik.Content.PageDescriptors.Of(FindPageRow(snapshot));
        }

        private bool IsPageItem(Ixrovik.Content.ContentItemDescriptor item)
        {
            // Uses the item's own version, so a layout added in another version does not count.
            return Ixrovik.Operations.ContractPublishReads.PresentationOf(item.StoreId, item.Id, item.LanguageName, item.Version)?.HasLayout ?? false;
        }
    }

    public class PageResolver : IPageResolver
    {
        private readonly ITraceLog _traceLog;

        public PageResolver(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        /// <summary>
        /// Each failure returns a ResolvedPage instead of throwing. The site is null when
        /// validation or site selection fails, and the row is null when no content matches.
        /// </summary>
        public ResolvedPage ResolvePage(ResolvePageRequest request)
        {
            // Reject a malformed capability before route/site fallbacks can
            // convert a named exact read into another resource.
            if (!IsExactRequest(request))
            {
                return new ResolvedPage(null, null);
            }
            // ResolveSite always ends with a lookup for "website", so a null here means no such
            // site exists.
            Ixrovik.Sites.SiteDescriptor siteContext = ResolveSite(request);
            if (siteContext == null)
            {
                return new ResolvedPage(null, null);
            }

            Ixrovik.Sites.SiteDescriptor resolvedSite = Ixrovik.Sites.AmbientSites.GetByName(siteContext.Name);
            string languageName = request.Language ?? resolvedSite.Language;
            Ixrovik.Operations.ContractRow resolvedItem;
            Ixrovik.Content.Contracts.ContentPathRefusal pathRefusal;
            // pathRefusal is only set when the lookup went by path; an id lookup leaves it null.
            resolvedItem = ResolvePage(resolvedSite, request, languageName, out pathRefusal);
            if (resolvedItem == null)
            {
                if (request.ItemId.HasValue)
                {
                    _traceLog.Info<PageResolver>("Could not find item with ID: " + request.ItemId + " Store: " + request.Store);
                }
                else
                {
                    _traceLog.Info<PageResolver>("Could not find item for site route: " + request.Path + " Site: " + siteContext.Name + " Store: " + request.Store);
                }
                // The site is kept while the row is null, and the refusal lets the caller tell an
                // indeterminate path answer from a plain miss.
                return new ResolvedPage(resolvedSite, null) { PathRefusal = pathRefusal };
            }

            return new ResolvedPage(RefineSiteContext(resolvedSite, resolvedItem), resolvedItem);
        }

        internal static Ixrovik.Operations.ContractRow ResolvePage(Ixrovik.Sites.SiteDescriptor siteContext, ResolvePageRequest request, string languageName)
        {
            Ixrovik.Content.Contracts.ContentPathRefusal ignored;
            return ResolvePage(siteContext, request, languageName, out ignored);
        }

        /// <summary>
        /// Both branches pass through Exact with the same store, language and version, so id and
        /// path lookups share one acceptance rule.
        /// </summary>
        internal static Ixrovik.Operations.ContractRow ResolvePage(Ixrovik.Sites.SiteDescriptor siteContext, ResolvePageRequest request, string languageName, out Ixrovik.Content.Contracts.ContentPathRefusal pathRefusal)
        {
            pathRefusal = null;
            return Exact(request.ItemId.HasValue
                    ? RowAt(request.Store, request.ItemId.Value, languageName, request.Version)
                    : ResolvePageByPath(siteContext, request.Store, request.Path, languageName, request.Version, out pathRefusal),
                request.Store, languageName, request.Version);
        }

        internal static Ixrovik.Operations.ContractRow RowAt(string store, Guid itemId, string languageName, int? version)
        {
            // A null version means the current horizon, 0.
            int horizon = version ?? 0;
            Ixrovik.Content.Contracts.ContentRef coordinate = Ixrovik.Operations.ContractBrowseTree.CoordinateAt(store, itemId, languageName, horizon);
            if (coordinate == null)
            {
                return null;
            }
            Ixrovik.Content.Contracts.ContentStub candidate = Ixrovik.Operations.ContractBrowseTree.DescribeAt(coordinate);
            // Every historical coordinate must be the selected item, not an
            // ancestor or unrelated row at a coordinate bearing that item's id.
            if (candidate == null || candidate.Reference.ItemId != itemId)
            {
                return null;
            }
            // A current moving projection is the real working horizon, which is
            // not necessarily version 0 when a version-4 row is the current
            // draft. An exact request below version 0 addresses an immutable
            // persisted history row, never that current horizon.
            if (candidate.Reference.Version.IsMoving)
            {
                // Worked cases: version null or 0 against a moving candidate yields a row at
                // version 0, and version 2 against a moving candidate yields null.
                return horizon <= 0 ? new Ixrovik.Operations.ContractRow(candidate, 0) : null;
            }
            int? persisted = Ixrovik.Operations.ContractBrowseTree.PersistedVersionOf(candidate);
            // A non-moving candidate without a persisted version is not addressable and yields
            // null.
            return persisted.HasValue ? new Ixrovik.Operations.ContractRow(candidate, persisted.Value) : null;
        }

        private static Ixrovik.Operations.ContractRow ResolvePageByPath(Ixrovik.Sites.SiteDescriptor siteContext, string store, string path, string languageName, int? version, out Ixrovik.Content.Contracts.ContentPathRefusal pathRefusal)
        {
            pathRefusal = null;
            if (siteContext == null || string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            string requested = path.Trim();
            if (Uri.TryCreate(requested, UriKind.Absolute, out var uri))
            {
                requested = uri.AbsolutePath;
            }
            int queryOrFragment = requested.IndexOfAny(new[] { '?', '#' });
            if (queryOrFragment >= 0)
            {
                requested = requested.Substring(0, queryOrFragment);
            }
            try
            {
                // Query and fragment are cut before unescaping, so an escaped "%3F" inside a
                // segment is not mistaken for a query start.
                requested = Uri.UnescapeDataString(requested);
            }
            catch (UriFormatException)
            {
                return null;
            }
            // A URL semantic path is never a Windows namespace. Treat both
            // separators uniformly, then reject traversal walls before any
            // candidate root or relative path is assembled.
            requested = requested.Replace('\\', '/');
            // Empty entries are dropped, so "//a///b/" gives ["a","b"] and normalizes to "/a/b".
            // Dot segments are checked after unescaping, so "%2E%2E" is rejected too.
            string[] segments = requested.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Any(segment => segment == "." || segment == ".."))
            {
                return null;
            }
            string normalized = "/" + string.Join("/", segments);
            // Trailing slashes are trimmed so that concatenation with the leading-slash normalized
            // path gives "/root/about", not "/root//about".
            string siteRoot = (siteContext.RootPath ?? string.Empty).TrimEnd('/');
            string startPath = (siteContext.StartPath ?? string.Empty).TrimEnd('/');
            var candidates = new List<string>();
            // A complete store place below the prepared Root lets
            // Root-prefixed authorities such as /Root/Media/logo.png resolve
            // directly. A partial disk path has no content meaning.
            string storePlace = Ixrovik.Content.StorePlaces.Of(
                Ixrovik.Operations.ContractBrowseTree.StoreIdNamed(store) ?? store,
                Ixrovik.Content.StorePlace.Root);
            // The store-place test uses the unescaped, slash-converted path, while the candidate
            // added is its segment-normalized form.
            if (Ixrovik.Content.StorePlaces.IsBelow(requested, storePlace))
            {
                candidates.Add(normalized);
            }
            // The site root owns absolute URL paths. The home path is only an
            // additional prefix for site-relative links. When both prefixes
            // select the same item, neither spelling is required or privileged.
            if (normalized == "/")
            {
                // The site root may be deliberately reassigned to a Store
                // place; retain an explicit start path as its singular
                // additional policy alias, while still trying ordinary paths.
                if (!string.IsNullOrWhiteSpace(startPath))
                {
                    candidates.Add(startPath);
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(siteRoot))
                {
                    candidates.Add(siteRoot + normalized);
                }
                if (!string.IsNullOrWhiteSpace(startPath))
                {
                    candidates.Add(startPath + normalized);
                }
            }

            // Distinct keeps first-seen order: store place, then site root, then start path. The
            // first candidate that resolves exactly and stays inside the root wins.
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Ixrovik.Content.Contracts.ContentPathAnswer answer =
                    Ixrovik.Operations.ContractBrowseTree.ResolvePlaceAnswer(store, candidate, languageName);
                Ixrovik.Content.Contracts.ContentRef coordinate = answer.Reference;
                // The first refusal is kept: every refusal carries a definite kind.
                if (answer.Refusal != null && pathRefusal == null)
                {
                    // Remember the authority for telemetry without allowing an
                    // unrelated indeterminate prefix to erase a folder's answer.
                    pathRefusal = answer.Refusal;
                }
                // A resolved coordinate is read again through RowAt and Exact, so a path hit still
                // has to match the requested version, store and language.
                Ixrovik.Operations.ContractRow item = coordinate == null
                    ? null
                    : Exact(RowAt(store, coordinate.ItemId, languageName, version), store, languageName, version);
                if (item == null)
                {
                    continue;
                }
                // The root prefix is a security boundary, not merely a path
                // convention. Never retain an item that resolved outside it.
                if (string.IsNullOrWhiteSpace(siteRoot) ||
                    (item.Place != null && (item.Place.Equals(siteRoot, StringComparison.OrdinalIgnoreCase) ||
                     item.Place.StartsWith(siteRoot + "/", StringComparison.OrdinalIgnoreCase))))
                {
                    return item;
                }
            }
            return null;
        }

        private static bool IsExactRequest(ResolvePageRequest request)
        {
            // Store must be non-blank, at most 450 characters, free of surrounding whitespace and
            // NUL. Language has the same rules with a limit of 50 and must not be "*". Version
            // must be present and non-negative, so a null version never reaches RowAt through this
            // path.
            return request != null &&
                !string.IsNullOrWhiteSpace(request.Store) &&
                request.Store.Length <= 450 &&
                request.Store == request.Store.Trim() &&
                request.Store.IndexOf('\0') < 0 &&
                !string.IsNullOrWhiteSpace(request.Language) &&
                request.Language.Length <= 50 &&
                request.Language != "*" &&
                request.Language == request.Language.Trim() &&
                request.Language.IndexOf('\0') < 0 &&
                request.Version.HasValue &&
                request.Version.Value >= 0;
        }

        private static Ixrovik.Operations.ContractRow Exact(Ixrovik.Operations.ContractRow row, string store, string language, int? version)
        {
            // && binds tighter than ||, so the version clause is one term. A version of 0 or null
            // accepts any row version, while version 3 against a row at version 4 yields null.
            // Store and locale compare ordinally, so case differences reject.
            return row == null ||
                !string.Equals(row.StoreId, store, StringComparison.Ordinal) ||
                !string.Equals(row.Locale, language, StringComparison.Ordinal) ||
                version.GetValueOrDefault() > 0 && row.Version != version.Value
                    ? null
                    : row;
        }

        private Ixrovik.Sites.SiteDescriptor RefineSiteContext(Ixrovik.Sites.SiteDescriptor siteContext, Ixrovik.Operations.ContractRow item)
        {
            // The site is replaced only when the one owning the item's place has a different name
            // ignoring case. A null refinement keeps the given site.
            Ixrovik.Sites.SiteDescriptor refinedSite = Ixrovik.Utils.SiteUtils.ResolveSite(item.Place, item.Locale);
            if (refinedSite != null && !string.Equals(refinedSite.Name, siteContext?.Name, StringComparison.OrdinalIgnoreCase))
            {
                siteContext = refinedSite;
            }
            return siteContext;
        }

        public static Ixrovik.Sites.SiteDescriptor ResolveSite(ResolvePageRequest request)
        {
            // First try to match by the requested site name
            if (request.SiteName != null)
            {
                // An unknown site name does not fail the request; matching falls through to the
                // host.
                Ixrovik.Sites.SiteDescriptor matchedSite = Ixrovik.Sites.AmbientSites.All.FirstOrDefault(s => s.Name.Equals(request.SiteName, StringComparison.OrdinalIgnoreCase));
                if (matchedSite != null)
                {
                    return matchedSite;
                }
            }

            // Then try to match by hostname
            string host = request.Host;
            // The port is cut at the first colon, so "host:8080" becomes "host".
            if (host != null && host.Contains(":"))
            {
                host = host.Substring(0, host.IndexOf(":"));
            }

            Ixrovik.Sites.SiteDescriptor siteByHost = host != null ? ResolveSiteByHost(host) : null;
            if (siteByHost == null)
            {
                // Fall back to website site
                return Ixrovik.Sites.AmbientSites.All.FirstOrDefault(s => s.Name == "website");
            }

            return siteByHost;
        }

        public static Ixrovik.Sites.SiteDescriptor ResolveSiteByHost(string host)
        {
            // Keys are lower-cased on both sides, so host matching ignores case. The map is
            // rebuilt from the ambient site list on every call.
            if (GetHostToSite().TryGetValue(host.ToLowerInvariant(), out Ixrovik.Sites.SiteDescriptor siteDescriptor))
            {
                return siteDescriptor;
            }

            return null;
        }

        private static System.Collections.Generic.Dictionary<string, Ixrovik.Sites.SiteDescriptor> GetHostToSite()
        {
            System.Collections.Generic.IReadOnlyList<Ixrovik.Sites.SiteDescriptor> sites = Ixrovik.Sites.AmbientSites.All;
            var hostToSite = new System.Collections.Generic.Dictionary<string, Ixrovik.Sites.SiteDescriptor>();

            foreach (Ixrovik.Sites.SiteDescriptor siteInfo in sites)
            {
                string hostName = siteInfo["hostName"];
                if (string.IsNullOrWhiteSpace(hostName))
                {
                    continue;
                }

                // Only sites whose physicalFolder is exactly "/" take part in host matching.
                if (siteInfo["physicalFolder"] != "/")
                {
                    continue;
                }
                // "a.test|B.test" gives the keys "a.test" and "b.test". Empty pieces from "||" are
                // dropped.
                foreach (string host in hostName.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.ToLowerInvariant()))
                {
                    // The first site in list order that claims a host keeps it; later duplicates
                    // are ignored.
                    if (!hostToSite.ContainsKey(host))
                    {
                        hostToSite[host] = siteInfo;
                    }
                }
            }

            return hostToSite;
        }
    }
}
