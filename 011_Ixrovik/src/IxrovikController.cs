using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using HtmlAgilityPack;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents.Memory;
using Ixrovik.Ai;
using Ixrovik.Cluster;
using Ixrovik.Content;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;
using Ixrovik.Licensing;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Search;
using Ixrovik.Services;
using Ixrovik.Settings;
using Ixrovik.Setup;
using Ixrovik.Tasks;
using Ixrovik.Users;
using Ixrovik.Utils;
using IAgentToolCatalog = Ixrovik.Ai.IAgentToolRegistryService;

namespace Ixrovik
{
    /// <summary>
    /// Controller for serving the editor's static files and proxying its hosts
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public partial class IxrovikController : BaseController
    {
        /// <summary>
        /// Browse tree root resolution (AC8, #609): returns the personal roots for the authenticated
        /// user so the browse tree seeds under the user's own roots.
        /// </summary>
        [System.Web.Mvc.HttpGet]
        public async System.Threading.Tasks.Task<System.Web.Mvc.ActionResult> BrowseRoots()
        {
            // An unauthenticated caller gets 401 before any store is touched. SetNoStore keeps the
            // answer out of caches, because the roots depend on who is asking.
            if (!_userContext.IsAuthenticated) return new System.Web.Mvc.HttpStatusCodeResult(401);
            Response.Cache.SetNoStore();
            // The stores are resolved through the service locator on each request rather than
            // injected. GetRequiredService throws if nothing is registered, so a host without
            // content stores fails here instead of returning an empty list.
            var stores = ServiceLocator.ServiceProvider.GetRequiredService<Ixrovik.Content.Contracts.IContentStores>();
            var response = new StoreRootsResponse();
            // The stores are passed through PersonReadRoute.InScope before RootsAsync, so the
            // roots are read along that route. CancellationToken.None means an aborted browser
            // request does not stop the lookup.
            response.roots = await global::Ixrovik.Providers.ContentModelDocument.RootsAsync(
                global::Ixrovik.Content.PersonReadRoute.InScope(stores),
                CancellationToken.None);
            // AllowGet is needed because MVC's Json result rejects GET requests by default, and
            // this action is GET-only.
            return Json(response, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Test hook: the license-proxy rate limiter is process-wide, so a fixed test admin accrues
        /// hits across the single IIS process. Tests may reset it for a clean per-test budget.
        /// </summary>
        public static void ResetLicenseProxyRateLimitsForTests() => LicenseProxyRateLimiter.Clear();

        /// <summary>
        /// One limiter is shared by the whole process, since controllers are created per request
        /// but this field is static. It grants at most 20 requests in any 5-minute window for each
        /// key. EnsureLicenseAdminAndThrottle builds the keys as endpoint|user|ip, so every
        /// endpoint, administrator and address combination has its own budget of 20.
        /// </summary>
        private static readonly Ixrovik.Licensing.RequestRateLimiter LicenseProxyRateLimiter =
            new Ixrovik.Licensing.RequestRateLimiter(
                maxRequests: 20,
                window: TimeSpan.FromMinutes(5));

        /// <summary>
        /// userContext and itemLoader are checked in the constructor and are never null. The
        /// migration and task services and the user search and manual stores may be null when
        /// neither injection nor the service locator supplies them. The four policy fields always
        /// end up with a value.
        /// </summary>
        private readonly Users.IUserContext _userContext;
        private readonly IEditorItemLoader _itemLoader;
        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly UrlProviders.IRenderingHostRegistry _renderingHostRegistry;
        private readonly EditSessions _sessions;
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        private readonly UserPreferencesStore _userPreferencesStore;
        private readonly UserAvatarStore _userAvatarStore;
        private readonly AvatarService _avatarService;
        private readonly Ixrovik.UserFavorites.UserFavoritesService _userFavoritesService;
        private readonly EditOperationSqlStore _editOperationSqlStore;
        private readonly IDatabaseMigrationService _migrationService;
        private readonly Ixrovik.Licensing.LicenseService _licenseService;
        private readonly ITaskService _taskService;
        private readonly Ixrovik.Users.IUserSearchService _userSearchService;
        private readonly Ixrovik.Settings.IManualStore _manualStore;
        private readonly Ixrovik.Users.IUserVisibilityPolicy _userVisibilityPolicy;
        private readonly Ixrovik.Users.ISharingPolicy _sharingPolicy;
        private readonly Ixrovik.Users.IReviewInvitationPolicy _reviewInvitationPolicy;
        private readonly Ixrovik.Users.ITranslationBatchVisibilityPolicy _translationBatchVisibilityPolicy;

        /// <summary>
        /// MVC builds this controller through dependency injection. The parameters with null
        /// defaults let hosts that lack those services still build it, and the service locator
        /// fills the gaps where it can.
        /// </summary>
        public IxrovikController(
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            UrlProviders.IRenderingHostRegistry renderingHostRegistry,
            EditSessions sessions,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserPreferencesStore userPreferencesStore,
            UserAvatarStore userAvatarStore,
            AvatarService avatarService,
            Ixrovik.UserFavorites.UserFavoritesService userFavoritesService,
            EditOperationSqlStore editOperationSqlStore,
            IDatabaseMigrationService migrationService,
            Ixrovik.Licensing.LicenseService licenseService,
            ITaskService taskService,
            Ixrovik.Users.IUserContext userContext,
            IEditorItemLoader itemLoader,
            Ixrovik.Users.IUserSearchService userSearchService = null,
            Ixrovik.Settings.IManualStore manualStore = null,
            Ixrovik.Users.IUserVisibilityPolicy userVisibilityPolicy = null,
            Ixrovik.Users.ISharingPolicy sharingPolicy = null,
            Ixrovik.Users.IReviewInvitationPolicy reviewInvitationPolicy = null,
            Ixrovik.Users.ITranslationBatchVisibilityPolicy translationBatchVisibilityPolicy = null)
        {
            // These two throw at construction, so no action needs to check them for null. Most
            // other parameters are stored as given.
            _userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
            _itemLoader = itemLoader ?? throw new ArgumentNullException(nameof(itemLoader));
            _traceLog = traceLog;
            _ixrovikSettings = ixrovikSettings;
            _renderingHostRegistry = renderingHostRegistry;
            _sessions = sessions;
            _userBrowseHistoryStore = userBrowseHistoryStore;
            _userPreferencesStore = userPreferencesStore;
            _userAvatarStore = userAvatarStore;
            _avatarService = avatarService;
            _userFavoritesService = userFavoritesService;
            _editOperationSqlStore = editOperationSqlStore;
            // When no migration service is injected, it is fetched from the service locator. If
            // that also has none, the field stays null and is passed to SystemStatusBuilder in
            // Status as it is.
            _migrationService = migrationService ?? ServiceLocator.ServiceProvider.GetService(typeof(IDatabaseMigrationService)) as IDatabaseMigrationService;
            _licenseService = licenseService;
            _taskService = taskService ?? ServiceLocator.ServiceProvider.GetService(typeof(ITaskService)) as ITaskService;
            // The user search service may stay null after both lookups. Users checks for that and
            // returns an empty array instead of failing.
            _userSearchService = userSearchService
                ?? ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Users.IUserSearchService)) as Ixrovik.Users.IUserSearchService;
            // A null manual store is allowed here. RequireManualStore throws later, and each
            // manual action turns that into an empty result or a 404.
            _manualStore = manualStore
                ?? ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Settings.IManualStore)) as Ixrovik.Settings.IManualStore;
            // Each policy has three fallbacks: the injected instance, then the service locator,
            // then a Collaborative default. That is why UserInfo and Avatar call these policies
            // without null checks.
            _userVisibilityPolicy = userVisibilityPolicy
                ?? ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Users.IUserVisibilityPolicy)) as Ixrovik.Users.IUserVisibilityPolicy
                ?? new Ixrovik.Users.CollaborativeUserVisibilityPolicy();
            _sharingPolicy = sharingPolicy
                ?? ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Users.ISharingPolicy)) as Ixrovik.Users.ISharingPolicy
                ?? new Ixrovik.Users.CollaborativeSharingPolicy();
            _reviewInvitationPolicy = reviewInvitationPolicy
                ?? ServiceLocator.ServiceProvider.GetService(typeof(Ixrovik.Users.IReviewInvitationPolicy)) as Ixrovik.Users.IReviewInvitationPolicy
                ?? new Ixrovik.Users.CollaborativeReviewInvitationPolicy();
            // Unlike the lookups above, this one uses ?. on ServiceProvider, so a null provider
            // falls through to the default policy instead of throwing.
            _translationBatchVisibilityPolicy = translationBatchVisibilityPolicy
                ?? ServiceLocator.ServiceProvider?.GetService(typeof(Ixrovik.Users.ITranslationBatchVisibilityPolicy)) as Ixrovik.Users.ITranslationBatchVisibilityPolicy
                ?? new Ixrovik.Users.CollaborativeTranslationBatchVisibilityPolicy();
        }

        /// <summary>
        /// Serves the index.html file
        /// </summary>

        [OwnsResponseCaching]
        public async Task<ActionResult> Index()
        {
            // Index uses the same four sources that Ixrovik reads files from: the application
            // folder, application.zip, package.zip and the embedded build. Any one of them holding
            // an index page is enough to serve the built application. The folder only counts when
            // index.html exists inside it.
            var applicationFilePath = HttpContext.Server.MapPath(StaticApplicationZipFileProvider.ModuleVirtualPath("application"));
            var indexFilePath = Path.Combine(applicationFilePath, "index.html");
            var applicationZipPath = HttpContext.Server.MapPath(StaticApplicationZipFileProvider.ModuleVirtualPath("application.zip"));
            var packageZipPath = HttpContext.Server.MapPath(StaticApplicationZipFileProvider.ModuleVirtualPath("package.zip"));

            // Check if built application exists (folder, tracked zip, or embedded package)
            if ((Directory.Exists(applicationFilePath) && System.IO.File.Exists(indexFilePath))
                || StaticApplicationZipFileProvider.HasIndex(applicationZipPath)
                || StaticApplicationZipFileProvider.HasIndex(packageZipPath)
                || StaticApplicationZipFileProvider.EmbeddedHasIndex())
            {
                // Serve the built application
                return await Ixrovik(string.Empty);
            }
            else
            {
                // Fallback to proxy for development
                var editorHost = GetEditorHost();
                return await ProxyHtmlWithDevServerUrls($"{editorHost}/?{HttpContext.Request.QueryString}", editorHost);
            }
        }

        /// <summary>
        /// ProxyHtmlWithDevServerUrls fetches the dev server's HTML with a plain GET that carries
        /// none of the browser's headers or cookies. It rewrites root-relative /@ references to
        /// absolute dev-server URLs so the browser loads those modules straight from the dev server
        /// and not through this site.
        /// </summary>
        private async Task<ActionResult> ProxyHtmlWithDevServerUrls(string targetUrl, string devServerOrigin)
        {
            // A page navigation is answered with a redirect to the login page rather than 401, so
            // the user lands somewhere usable. Preview users pass as well as authorized editors.
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return Redirect(Reviews.ReviewPreviewLoginRedirectUrl.LoginPage());
            }

            // The browser identity cookie is set up before the page is served. Client and
            // Reconnect later read it to tie sessions to a browser.
            EnsureBrowserIdentityCookie();

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(targetUrl);
                request.Method = "GET";

                var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var content = await reader.ReadToEndAsync().ConfigureAwait(false);

                    // Replace relative /@ paths with absolute dev-server URLs
                    content = content.Replace("\"/@", "\"" + devServerOrigin + "/@");
                    content = content.Replace("'/@", "'" + devServerOrigin + "/@");

                    // The content type is set both on Response and through the Content result, so
                    // the page goes out as UTF-8 HTML.
                    Response.ContentType = "text/html; charset=utf-8";
                    return Content(content, "text/html", Encoding.UTF8);
                }
            }
            catch (WebException ex)
            {
                // Only WebException is caught, which covers a dev server that is down or refusing
                // connections. The caller gets 502 with a short reason, and other exception types
                // propagate.
                _traceLog.Error<IxrovikController>($"Failed to proxy HTML from {targetUrl}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.BadGateway, "Dev server not available");
            }
        }

        /// <summary>
        /// The IXROVIK_DEV_SERVER_URL environment variable wins, with its trailing slashes
        /// trimmed. The default is localhost port 8182.
        /// </summary>
        private string GetEditorHost()
        {
            // Check for environment variable first
            var envUrl = Environment.GetEnvironmentVariable("IXROVIK_DEV_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(envUrl))
            {
                return envUrl.TrimEnd('/');
            }

            // Default to standard Vite port
            return "http://localhost:8182";
        }

        /// <summary>
        /// ProxyExtras carries per-call options for Proxy. Anonymous skips Proxy's login check.
        /// AllowAnyOrigin adds a wildcard Access-Control-Allow-Origin header.
        /// HtmlContentSecurityPolicy is attached only to text/html answers. ExtraRequestHeaders
        /// replace any same-named browser header, and their names match case-insensitively.
        /// </summary>
        private class ProxyExtras
        {
            public bool Anonymous { get; set; }
            public bool AllowAnyOrigin { get; set; }
            public string HtmlContentSecurityPolicy { get; set; }

            /// <summary>
            /// The dictionary is get-only but already created, so object initializers can fill it
            /// with the ExtraRequestHeaders = { [..] = .. } form, as PreviewProxy does.
            /// </summary>
            public Dictionary<string, string> ExtraRequestHeaders { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        [OwnsResponseCaching]
        public async Task<ActionResult> ConfigurableProxy(string name, string pathInfo)
        {
            // Hosts that are not registered and hosts in Direct mode both answer 404. Only
            // Proxy-mode hosts are relayed through this action.
            var entry = _renderingHostRegistry.FindByName(name);
            if (entry == null || entry.Mode != UrlProviders.RenderingHostMode.Proxy)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound, $"Proxy route '{name}' not configured (expected a ixrovik.host.{name} connection string with mode=proxy)");
            }

            // Leading slashes and backslashes are stripped so that only one separator sits between
            // the route prefix and the path.
            var relativePath = string.IsNullOrEmpty(pathInfo) ? string.Empty : pathInfo.TrimStart('/', '\\');
            var baseUrl = entry.Url.TrimEnd('/');
            var combinedPath = $"ixrovik/proxy/{name}";
            if (!string.IsNullOrEmpty(relativePath))
            {
                combinedPath = $"{combinedPath}/{relativePath}";
            }

            baseUrl = $"{baseUrl}/{combinedPath}";

            var queryString = HttpContext.Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(queryString))
            {
                baseUrl = $"{baseUrl}?{queryString}";
            }

            // Static build assets are served anonymously and may be read from any origin.
            if (!HttpContext.IsWebSocketRequest && IsStaticBuildAsset(relativePath))
            {
                return await Proxy(baseUrl, extras: new ProxyExtras { Anonymous = true, AllowAnyOrigin = true });
            }

            if (HttpContext.IsWebSocketRequest)
            {
                if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
                {
                    return new HttpUnauthorizedResult();
                }

                var wsTargetUrl = baseUrl.Replace("http://", "ws://").Replace("https://", "wss://");
                // The lambda runs after this action returns, once ASP.NET has completed the
                // upgrade. The 101 result only ends the MVC part of the request.
                HttpContext.AcceptWebSocketRequest(async context => await HandleWebSocketProxy(context, wsTargetUrl));
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            // The variable holds whether the person-preview policy applies to this host. When it
            // applies, no cookies are forwarded and the entry goes to Proxy so that
            // ApplyPersonPreviewResponse handles the answer. Otherwise cookies are forwarded and
            // no preview entry is passed.
            var forwardAuthCookies = PersonPreview.ClassicProxyPreviewPolicy.Applies(entry);
            return await Proxy(baseUrl, forwardAuthCookies: !forwardAuthCookies, previewEntry: forwardAuthCookies ? entry : null);
        }

        /// <summary>
        /// The prefix match ignores case, and any ".." anywhere in the path disqualifies it. For
        /// example, "_NEXT/static/x.js" qualifies, "_next/static/../web.config" does not, and an
        /// empty path never does.
        /// </summary>
        private static bool IsStaticBuildAsset(string normalizedPath) =>
            !string.IsNullOrEmpty(normalizedPath)
            && normalizedPath.StartsWith("_next/static/", StringComparison.OrdinalIgnoreCase)
            && normalizedPath.IndexOf("..", StringComparison.Ordinal) < 0;

        /// <summary>
        /// PreviewProxy serves preview pages to callers who carry a valid token instead of a login.
        /// A bad token, a token issued for another host name, an unknown or Direct-mode host, a
        /// WebSocket request and a path with ".." all answer a bare 404, so the caller cannot tell
        /// which check failed.
        /// </summary>
        [OwnsResponseCaching]
        public async Task<ActionResult> PreviewProxy(string token, string name, string pathInfo)
        {
            var payload = Renderings.PreviewTokenService.Validate(token);
            if (payload == null || !string.Equals(payload.HostName, name, StringComparison.OrdinalIgnoreCase))
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            var entry = _renderingHostRegistry.FindByName(name);
            if (entry == null || entry.Mode != UrlProviders.RenderingHostMode.Proxy || HttpContext.IsWebSocketRequest)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            // The path is normalized the same way as in ConfigurableProxy, and then any ".." is
            // refused before it is built into the upstream URL.
            var relativePath = string.IsNullOrEmpty(pathInfo) ? string.Empty : pathInfo.TrimStart('/', '\\');
            if (relativePath.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            // The token is kept in the upstream path and is also sent as X-Ixrovik-Preview-Token,
            // so the renderer can validate it either way.
            var targetUrl = $"{entry.Url.TrimEnd('/')}/ixrovik/preview/{token}/{name}";
            if (!string.IsNullOrEmpty(relativePath))
            {
                targetUrl = $"{targetUrl}/{relativePath}";
            }

            var queryString = HttpContext.Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(queryString))
            {
                targetUrl = $"{targetUrl}?{queryString}";
            }

            // Requests under this rendering-client API prefix get the wildcard CORS header, as
            // static build assets do. Every other preview response keeps the default same-origin
            // behavior.
            var isAlpacaApiRequest = relativePath.StartsWith(
                "api/alpaca/renderings/client/",
                StringComparison.OrdinalIgnoreCase);

            // Only the scheme, host and port of the public request URL are kept. That origin
            // becomes the single allowed frame-ancestor, so only this site can frame the preview.
            // When the resolver returns null, the directive is left with no source.
            var serverOrigin = Security.PublicRequestUrlResolver.Resolve(Request)?.GetLeftPart(UriPartial.Authority) ?? string.Empty;
            // Passing false as the second argument means no browser cookies reach the renderer.
            // The token is the only credential, sent both in the path and in the header. The
            // policy string is attached only when the renderer answers with HTML.
            return await Proxy(targetUrl, false, extras: new ProxyExtras
            {
                Anonymous = true,
                AllowAnyOrigin = isAlpacaApiRequest || IsStaticBuildAsset(relativePath),
                ExtraRequestHeaders = { ["X-Ixrovik-Preview-Token"] = token },
                HtmlContentSecurityPolicy =
                    $"default-src 'self'; " +
                    $"script-src 'self' 'unsafe-inline'; " +
                    $"style-src 'self' 'unsafe-inline'; " +
                    $"img-src 'self' data: blob:; " +
                    $"media-src 'self' blob:; " +
                    $"font-src 'self' data:; " +
                    $"connect-src 'self'; " +
                    $"object-src 'none'; " +
                    $"base-uri 'none'; " +
                    $"form-action 'none'; " +
                    $"frame-ancestors {serverOrigin}",
            });
        }

        /// <summary>
        /// Only one byte range is forwarded, in the form "bytes=from-to" or "bytes=from-". For
        /// example, "bytes=0-99" becomes AddRange(0, 99) and "bytes=100-" becomes AddRange(100). A
        /// multi-range value, a suffix range such as "bytes=-500" (dash at index 0), a non-numeric
        /// bound or a reversed range like "bytes=9-3" is dropped, and the target then returns the
        /// full content. The Range header is on Proxy's skip list, so it reaches the target only
        /// through this method.
        /// </summary>
        private static void ApplyProxyRangeHeader(HttpWebRequest request, string rangeHeader)
        {
            if (string.IsNullOrWhiteSpace(rangeHeader) ||
                !rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var rangeValue = rangeHeader.Substring("bytes=".Length).Trim();
            if (rangeValue.IndexOf(',') >= 0)
            {
                return;
            }

            var dashIndex = rangeValue.IndexOf('-');
            if (dashIndex <= 0)
            {
                return;
            }

            // NumberStyles.None rejects signs, spaces and thousands separators, so " 5" or "+5"
            // makes the whole header be ignored.
            if (!long.TryParse(rangeValue.Substring(0, dashIndex), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var from))
            {
                return;
            }

            var toPart = rangeValue.Substring(dashIndex + 1);
            if (string.IsNullOrWhiteSpace(toPart))
            {
                request.AddRange(from);
                return;
            }

            if (long.TryParse(toPart, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var to) && to >= from)
            {
                request.AddRange(from, to);
            }
        }

        /// <summary>
        /// Relays the request to <paramref name="targetUrl"/> and streams the answer back with its
        /// status. Request headers are copied except hop-by-hop ones and those the request object
        /// sets itself; cookies are forwarded only with <paramref name="forwardAuthCookies"/>, and
        /// never the sensitive or anti-forgery ones. A person preview entry marks the answer
        /// private and passes only the redirects and cookies its policy allows.
        /// </summary>
        private async Task<ActionResult> Proxy(string targetUrl, bool forwardAuthCookies = true, ProxyExtras extras = null, Ixrovik.UrlProviders.RenderingHostEntry previewEntry = null)
        {
            // A null extras object becomes a default one, which means a login is required, the
            // CORS header is not added, no CSP is attached and there are no extra headers.
            extras = extras ?? new ProxyExtras();
            // Unless the caller set Anonymous, every unauthorized request is redirected to the
            // login page, including asset and API requests, and nothing is sent upstream.
            if (!extras.Anonymous && !IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return Redirect(Reviews.ReviewPreviewLoginRedirectUrl.LoginPage());
            }

            // Only the HTTP method is copied from the incoming request.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
            request.Method = Request.HttpMethod;
            // A preview host's redirects are rewritten by its policy, so they are relayed rather
            // than followed.
            request.AllowAutoRedirect = previewEntry == null;

            // Hop-by-hop headers and those HttpWebRequest controls itself are not copied. Range
            // goes through ApplyProxyRangeHeader, Cookie is rebuilt from a filtered list below,
            // and Origin is dropped.
            var headersToSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Connection", "Content-Length", "Content-Encoding", "Transfer-Encoding", "Host",
                "Expect", "Upgrade", "Keep-Alive", "TE", "User-Agent", "Accept", "Referer",
                "Accept-Encoding", "Cookie", "Origin", "Range", "If-Modified-Since", "Content-Type", "Date"
            };

            // HttpWebRequest's header collection throws when code adds restricted headers such as
            // Host, Connection or Content-Length through Add, which is one reason they are on the
            // skip list. The rest are copied with their values joined by commas. Keys present in
            // ExtraRequestHeaders are skipped here so that the caller's value replaces the
            // browser's instead of being appended to it.
            foreach (var key in Request.Headers.AllKeys)
            {
                if (headersToSkip.Contains(key) || extras.ExtraRequestHeaders.ContainsKey(key)) continue;
                var values = Request.Headers.GetValues(key);
                if (values != null)
                {
                    request.Headers.Add(key, string.Join(",", values));
                }
            }

            // The indexer sets each extra header after the copy loop, so an extra header always
            // wins over any browser-supplied header of the same name.
            foreach (var header in extras.ExtraRequestHeaders)
            {
                request.Headers[header.Key] = header.Value;
            }

            // Accept is a restricted header on HttpWebRequest, so it goes through the Accept
            // property instead of the header collection.
            var acceptHeader = Request.Headers["Accept"];
            if (!string.IsNullOrWhiteSpace(acceptHeader))
            {
                request.Accept = acceptHeader;
            }

            ApplyProxyRangeHeader(request, Request.Headers["Range"]);

            // The Cookie header is rebuilt from the browser's cookies, one name=value pair at a
            // time. A cookie is left out if it is on the sensitive list, is an anti-forgery
            // cookie, cannot be fetched or contains a line break or NUL. No Cookie header is sent
            // when nothing is left.
            if (forwardAuthCookies && Request.Cookies.Count > 0)
            {
                var cookieValues = new List<string>();
                foreach (var key in Request.Cookies.AllKeys)
                {
                    if (IsSensitiveCookie(key) || IsAntiForgeryCookie(key))
                    {
                        continue;
                    }

                    var cookie = Request.Cookies.Get(key);
                    if (cookie == null)
                    {
                        continue;
                    }

                    // The values are joined into a single header line, so a CR or LF inside one
                    // cookie would split that line into extra header lines on the way out.
                    if (ContainsControlChars(cookie.Name) || ContainsControlChars(cookie.Value))
                    {
                        continue;
                    }

                    cookieValues.Add($"{cookie.Name}={cookie.Value}");
                }

                if (cookieValues.Count > 0)
                {
                    request.Headers.Add("Cookie", string.Join("; ", cookieValues));
                }
            }

            // This runs for every proxied request, whether or not cookies were forwarded. It
            // expires the browser's preview cookie in this response.
            RemovePreviewCookie();

            HttpWebResponse response;
            try
            {
                // GetResponseAsync throws WebException for error statuses, and also for redirects
                // when AllowAutoRedirect is off. When such an exception carries a response, that
                // response is relayed with its status. Failures with no response at all, such as a
                // refused connection, propagate to the caller.
                response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                // The target answered with an error or redirect status: it is relayed as it is.
                response = errorResponse;
            }

            // Only the status, the content type and six named headers are copied from the target.
            // Other target headers, including Set-Cookie and Location, reach the browser only
            // through ApplyPersonPreviewResponse.
            using (response)
            {
                Response.StatusCode = (int)response.StatusCode;
                Response.ContentType = response.ContentType;
                CopyProxyResponseHeader(response, "Content-Disposition");
                CopyProxyResponseHeader(response, "Content-Range");
                CopyProxyResponseHeader(response, "Accept-Ranges");
                CopyProxyResponseHeader(response, "Cache-Control");
                CopyProxyResponseHeader(response, "ETag");
                CopyProxyResponseHeader(response, "Last-Modified");

                if (extras.AllowAnyOrigin)
                {
                    Response.AddHeader("Access-Control-Allow-Origin", "*");
                }

                // The CSP is attached only when the target's content type starts with text/html. A
                // target without a content type gets no CSP.
                if (!string.IsNullOrEmpty(extras.HtmlContentSecurityPolicy) &&
                    response.ContentType != null &&
                    response.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                {
                    Response.AddHeader("Content-Security-Policy", extras.HtmlContentSecurityPolicy);
                }

                if (previewEntry != null)
                {
                    ApplyPersonPreviewResponse(response, previewEntry);
                }

                // Stream the response content rather than reading it all into memory.
                var responseStream = response.GetResponseStream();
                if (responseStream != null)
                {
                    // The body is copied to the output stream in chunks, so large files are not
                    // held in memory. The returned status result repeats the target's status after
                    // the body has been written.
                    await responseStream.CopyToAsync(Response.OutputStream).ConfigureAwait(false);
                }

                return new HttpStatusCodeResult(response.StatusCode);
            }
        }

        /// <summary>
        /// ApplyPersonPreviewResponse marks the answer private and not storable and suppresses the
        /// referrer. A 3xx Location is passed on only after the policy rewrites it against the host
        /// URL; when the policy returns null, the browser gets the redirect status with no
        /// Location. Only the Set-Cookie headers the policy passes reach the browser.
        /// </summary>
        private void ApplyPersonPreviewResponse(HttpWebResponse response, Ixrovik.UrlProviders.RenderingHostEntry entry)
        {
            Response.Cache.SetCacheability(HttpCacheability.Private);
            Response.Cache.SetNoStore();
            Response.AddHeader("Referrer-Policy", "no-referrer");

            var status = (int)response.StatusCode;
            if (status >= 300 && status < 400)
            {
                var location = PersonPreview.ClassicProxyPreviewPolicy.RewriteLocation(
                    response.Headers["Location"],
                    entry.Url);
                if (location != null)
                {
                    Response.AddHeader("Location", location);
                }
            }

            // GetValues returns null when the header is absent, and the empty array keeps the loop
            // below from failing on it.
            var setCookieHeaders = response.Headers.GetValues("Set-Cookie") ?? new string[0];
            foreach (var cookie in PersonPreview.ClassicProxyPreviewPolicy.PassedSetCookies(setCookieHeaders))
            {
                Response.AppendHeader("Set-Cookie", cookie);
            }
        }

        /// <summary>
        /// CopyProxyResponseHeader skips blank values and values containing a CR, LF or NUL, so a
        /// target cannot inject extra header lines into this response.
        /// </summary>
        private void CopyProxyResponseHeader(HttpWebResponse response, string headerName)
        {
            var value = response.Headers[headerName];
            if (!string.IsNullOrWhiteSpace(value) && !ContainsControlChars(value))
            {
                Response.AddHeader(headerName, value);
            }
        }

        /// <summary>
        /// Each entry is a case-insensitive prefix, so "sc_" also matches "SC_foo" and ".AspNet."
        /// also matches ".AspNet.Cookies.Preview". Exact names such as "ASP.NET_SessionId" work
        /// because a name is a prefix of itself.
        /// </summary>
        private static readonly string[] SensitiveCookiePrefixes = new[]
        {
            // Authentication & session cookies
            "ASP.NET_SessionId", ".ASPXAUTH", ".ASPXANONYMOUS", ".ASPXFORMSAUTH",
            // Anti-forgery tokens
            ".AspNet.", ".AspNetCore.", "AspNet.", "AspNetCore.", "__RequestVerificationToken",
            // Security-sensitive domain-prefixed cookies
            "__Secure-", "__Host-",
            // Analytics (Sitecore / Google Analytics)
            "sc_", "SC_ANALYTICS_",
            // Knockout / SXA toolbox tokens
            "shell#", "website#", "sxa-toolbox",
            // Personalization & capture
            "_phx", "ixrovik-capture"
        };

        /// <summary>
        /// Whether a cookie must never be forwarded into a renderer's authenticated request.
        ///
        /// The denylist is consulted first. Only when it does NOT apply are cookies that an
        /// installed host declares sensitive considered (#828).
        /// </summary>
        internal static bool IsSensitiveCookie(string name)
        {
            // A blank name counts as sensitive, so it is never forwarded. Names checked against
            // HostSensitiveCookies at the end are only those that passed both checks above.
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            // A name containing a space also counts as sensitive and is dropped from the rebuilt
            // Cookie header.
            if (name.IndexOf(' ') >= 0)
            {
                return true;
            }

            foreach (var prefix in SensitiveCookiePrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return Security.HostSensitiveCookies.IsDeclared(name);
        }

        /// <summary>Whether a cookie is a per-user .NET anti-forgery cookie.</summary>
        private static bool IsAntiForgeryCookie(string name)
        {
            // This defers to the shared anti-forgery name check, so Proxy and any other caller of
            // CsrfCookieNames agree on which cookies are anti-forgery cookies.
            return Security.CsrfCookieNames.IsAntiForgeryCookieName(name);
        }

        /// <summary>
        /// ContainsControlChars looks only for CR, LF and NUL. Tabs and other control characters
        /// pass, and null or empty input returns false.
        /// </summary>
        private static bool ContainsControlChars(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (var ch in value)
            {
                if (ch == '\r' || ch == '\n' || ch == '\0')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// RemovePreviewCookie only acts when the request carries the cookie. It then adds an empty
        /// cookie of the same name, set to expire a day ago, which makes the browser delete its
        /// copy.
        /// </summary>
        private void RemovePreviewCookie()
        {
            if (Request.Cookies[".AspNet.Cookies.Preview"] != null)
            {
                var expiredCookie = new HttpCookie(".AspNet.Cookies.Preview", "")
                {
                    Expires = DateTime.UtcNow.AddDays(-1),
                };
                Response.Cookies.Add(expiredCookie);
            }
        }

        /// <summary>
        /// NextJsHmrProxy only accepts WebSocket upgrades, and a plain HTTP request gets 400. The
        /// socket is relayed to /_next/webpack-hmr on the editor host, with the browser's query
        /// string attached.
        /// </summary>
        [OwnsResponseCaching]
        public ActionResult NextJsHmrProxy()
        {
            // Proxy the Next.js HMR WebSocket to the editor host
            if (HttpContext.IsWebSocketRequest)
            {
                if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
                {
                    return new HttpUnauthorizedResult();
                }

                var editorHost = GetEditorHost();
                var wsTargetUrl = editorHost.Replace("http://", "ws://").Replace("https://", "wss://");
                var targetUrl = $"{wsTargetUrl}/_next/webpack-hmr?{HttpContext.Request.QueryString}";
                HttpContext.AcceptWebSocketRequest(async context => await HandleWebSocketProxy(context, targetUrl));
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }
            else
            {
                return new HttpStatusCodeResult(400);
            }
        }

        /// <summary>
        /// RelayWebSocketMessages copies frames one way through a 4096-byte buffer. A message
        /// larger than the buffer is forwarded as several chunks, each sent with the EndOfMessage
        /// flag it was received with, so the destination sees the same message boundaries. The loop
        /// stops on a Close frame, on cancellation, or once either socket leaves the Open state.
        /// Exceptions are logged and swallowed, so the task that HandleWebSocketProxy awaits never
        /// faults.
        /// </summary>
        private async Task RelayWebSocketMessages(System.Net.WebSockets.WebSocket source, System.Net.WebSockets.WebSocket destination, CancellationToken cancellationToken, string direction)
        {
            var buffer = new byte[4096];

            try
            {
                while (source.State == System.Net.WebSockets.WebSocketState.Open && 
                       destination.State == System.Net.WebSockets.WebSocketState.Open && 
                       !cancellationToken.IsCancellationRequested)
                {
                    var result = await source.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        if (destination.State == System.Net.WebSockets.WebSocketState.Open)
                        {
                            // The peer's close status and description are passed on. When the peer
                            // sent no status, NormalClosure is used. The loop then ends, and the
                            // other direction stops once HandleWebSocketProxy cancels it.
                            await destination.CloseAsync(result.CloseStatus ?? System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription, cancellationToken);
                        }
                        break;
                    }
                    else
                    {
                        // Forward the message to destination, preserving message type
                        // If we received a complete message (EndOfMessage == true), send it that way
                        // Otherwise, we're receiving continuation frames (fragmented message)
                        await destination.SendAsync(
                            new ArraySegment<byte>(buffer, 0, result.Count),
                            result.MessageType,
                            result.EndOfMessage,
                            cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested
            }
            catch (System.Net.WebSockets.WebSocketException wsex)
            {
                _traceLog.Debug<IxrovikController>($"WebSocket connection closed ({direction}): {wsex.Message}");
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>($"Error relaying WebSocket messages ({direction})", ex);
            }
        }

        /// <summary>
        /// HandleWebSocketProxy connects to the target before any relaying begins. If that
        /// connection fails, the error is logged and the browser's socket gets no data. Two relays
        /// then run at once, one in each direction.
        /// </summary>
        private async Task HandleWebSocketProxy(System.Web.WebSockets.AspNetWebSocketContext context, string targetUrl)
        {
            System.Net.WebSockets.WebSocket clientSocket = context.WebSocket;
            System.Net.WebSockets.ClientWebSocket serverSocket = null;

            try
            {
                serverSocket = new System.Net.WebSockets.ClientWebSocket();
                // The connect has no timeout or cancellation, so an unreachable target holds the
                // upgraded request until the connection attempt fails.
                await serverSocket.ConnectAsync(new Uri(targetUrl), CancellationToken.None);
                _traceLog.Debug<IxrovikController>($"Connected to WebSocket: {targetUrl}");

                using (var cts = new CancellationTokenSource())
                {
                    // Start bidirectional relay tasks
                    var clientToServerTask = RelayWebSocketMessages(clientSocket, serverSocket, cts.Token, "client->server");
                    var serverToClientTask = RelayWebSocketMessages(serverSocket, clientSocket, cts.Token, "server->client");

                    // Wait for either task to complete (or both)
                    await Task.WhenAny(clientToServerTask, serverToClientTask);

                    // Cancel remaining tasks
                    cts.Cancel();

                    // Wait for both tasks to finish
                    await Task.WhenAll(clientToServerTask, serverToClientTask).ConfigureAwait(false);
                }

                _traceLog.Debug<IxrovikController>("WebSocket proxy connection closed");
            }
            catch (System.Net.WebSockets.WebSocketException wsex)
            {
                _traceLog.Debug<IxrovikController>($"WebSocket proxy connection failed or closed: {wsex.Message}");
            }
            catch (WebException wex)
            {
                _traceLog.Debug<IxrovikController>($"WebSocket proxy connection error: {wex.Message}");
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Unexpected error in WebSocket proxy", ex);
            }
            finally
            {
                // Only try to close if the socket is still open
                if (serverSocket != null && serverSocket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    try
                    {
                        await serverSocket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Proxy closing", CancellationToken.None);
                    }
                    catch
                    {
                        // Ignore close errors
                    }
                }
                // The upstream socket is disposed on every path, including when ConnectAsync
                // itself threw.
                serverSocket?.Dispose();
            }
        }

        [OwnsResponseCaching]
        public async Task<ActionResult> AssetsProxy(string pathInfo)
        {
            // Proxy requests to Vite dev server for static assets (JS, CSS, etc.)

            var editorHost = GetEditorHost();
            var targetUrl = editorHost.EndsWith("/")
                ? editorHost + pathInfo
                : editorHost + "/" + pathInfo;

            // Preserve query string parameters
            // Note: Vite uses ?t= for cache busting, ?v= for versioning
            var queryString = HttpContext.Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(queryString))
            {
                targetUrl += "?" + queryString;
            }

            // Handle WebSocket upgrade for HMR
            if (HttpContext.IsWebSocketRequest)
            {
                // An upgrade needs an editor login or a preview login. Without one, the answer is
                // 401 and no redirect, because a socket cannot follow one.
                if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
                {
                    return new HttpUnauthorizedResult();
                }

                // Convert http:// to ws:// for the target
                var wsTargetUrl = targetUrl.Replace("http://", "ws://").Replace("https://", "wss://");
                HttpContext.AcceptWebSocketRequest(async context => await HandleWebSocketProxy(context, wsTargetUrl));
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            // Plain requests go through Proxy with its defaults, so a login is required and
            // cookies are forwarded after filtering.
            return await Proxy(targetUrl);
        }

        [OwnsResponseCaching]
        public async Task<ActionResult> AppsProxy(string pathInfo)
        {
            // Proxy requests to the editor host (Vite) for the /apps/* builds.
            // The Vite dev server serves /apps/* directly.

            var editorHost = GetEditorHost();
            // An empty pathInfo maps to "apps" itself, and anything else maps beneath it. For
            // example, "editor/index.js" becomes "apps/editor/index.js".
            var combinedPath = string.IsNullOrEmpty(pathInfo) ? "apps" : "apps/" + pathInfo;
            var targetUrl = editorHost.EndsWith("/") ? editorHost + combinedPath : editorHost + "/" + combinedPath;

            var queryString = HttpContext.Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(queryString))
            {
                targetUrl += "?" + queryString;
            }

            if (HttpContext.IsWebSocketRequest)
            {
                if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
                {
                    return new HttpUnauthorizedResult();
                }

                var wsTargetUrl = targetUrl.Replace("http://", "ws://").Replace("https://", "wss://");
                HttpContext.AcceptWebSocketRequest(async context => await HandleWebSocketProxy(context, wsTargetUrl));
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            return await Proxy(targetUrl);
        }

        [OwnsResponseCaching]
        public async Task<ActionResult> Ixrovik(string pathInfo)
        {
            var resolvedRequest = pathInfo;
            // Paths that TryNormalizeRequestPath rejects answer 403 before any login check or file
            // lookup. Every later lookup uses the normalized path.
            if (!StaticApplicationZipFileProvider.TryNormalizeRequestPath(resolvedRequest, out var normalizedRequestPath))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            var isIndexRequest = StaticApplicationZipFileProvider.CanServeIndex(normalizedRequestPath);
            var isLoggedInUser = IsAuthorized();
            var isPreviewUser = Reviews.PreviewUserHelper.IsPreviewUserLoggedIn();
            // An anonymous request for the index page is redirected to the login page. Any other
            // anonymous request gets a bare 401 that is not cached and not replaced by an IIS
            // error page, because TrySkipIisCustomErrors keeps the response as written.
            if (!isLoggedInUser && !isPreviewUser)
            {
                if (!isIndexRequest)
                {
                    Response.TrySkipIisCustomErrors = true;
                    Response.Cache.SetNoStore();
                    return new HttpUnauthorizedResult();
                }

                return Redirect(Reviews.ReviewPreviewLoginRedirectUrl.LoginPage());
            }

            EnsureBrowserIdentityCookie();

            if (isIndexRequest)
            {
                // The index page is never cached, so browsers pick up a new build's script
                // references on their next load.
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.Cache.SetNoStore();
                Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            }

            // Check for built application in the Application folder first.
            var applicationFolderPath = HttpContext.Server.MapPath(StaticApplicationZipFileProvider.ModuleVirtualPath("application"));
            // GetFullPath normalizes the folder path so that the later StartsWith comparison acts
            // on resolved paths.
            var normalizedApplicationFolderPath = string.IsNullOrEmpty(applicationFolderPath)
                ? null
                : Path.GetFullPath(applicationFolderPath);
            var hasFolderApplication = !string.IsNullOrEmpty(normalizedApplicationFolderPath)
                && Directory.Exists(normalizedApplicationFolderPath);

            if (hasFolderApplication)
            {
                // The trailing separator keeps a sibling folder from passing the containment
                // check. Without it, C:\app\application2\x would start with C:\app\application.
                if (!normalizedApplicationFolderPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    normalizedApplicationFolderPath += Path.DirectorySeparatorChar;
                }

                var relativePath = normalizedRequestPath.Replace('/', Path.DirectorySeparatorChar);
                // The candidate path is resolved and must stay inside the folder. A request that
                // still resolves outside it, for example through "..\", gets 403 instead of being
                // served.
                var candidateFilePath = Path.GetFullPath(Path.Combine(normalizedApplicationFolderPath, relativePath));
                if (!candidateFilePath.StartsWith(normalizedApplicationFolderPath, StringComparison.OrdinalIgnoreCase))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
                }

                if (System.IO.File.Exists(candidateFilePath))
                {
                    // The content type comes from the file extension through ASP.NET's MIME map.
                    var startFolderContentType = MimeMapping.GetMimeMapping(candidateFilePath);
                    return File(candidateFilePath, startFolderContentType);
                }
            }

            // Check for built application zip in App_Data
            var applicationZipPath = HttpContext.Server.MapPath(StaticApplicationZipFileProvider.ModuleVirtualPath("application.zip"));
            // Files are looked for in this order: the folder, then application.zip, then the
            // tracked package.zip, then the embedded build. The first source that holds the file
            // wins.
            if (StaticApplicationZipFileProvider.TryReadFile(applicationZipPath, normalizedRequestPath, out var zipBytes, out var zipFileName))
            {
                var contentType = MimeMapping.GetMimeMapping(zipFileName);
                return File(zipBytes, contentType);
            }

            // Then the tracked package.
            var packageZipPath = HttpContext.Server.MapPath(StaticApplicationZipFileProvider.ModuleVirtualPath("package.zip"));
            if (StaticApplicationZipFileProvider.TryReadFile(packageZipPath, normalizedRequestPath, out var packageBytes, out var packageFileName))
            {
                return File(packageBytes, MimeMapping.GetMimeMapping(packageFileName));
            }

            // Last resort: the build embedded in the assemblies.
            if (StaticApplicationZipFileProvider.TryReadEmbeddedFile(normalizedRequestPath, out var embeddedBytes, out var embeddedFileName))
            {
                return File(embeddedBytes, MimeMapping.GetMimeMapping(embeddedFileName));
            }

            // For non-index requests, proxy to editor host if no built application is available
            if (!isIndexRequest)
            {
                // A missing non-index file answers 404 whenever any build source holds an index
                // page, so a deployed build never falls through to the dev server. Only when no
                // build exists at all is the request proxied.
                var zipHasIndex = StaticApplicationZipFileProvider.HasIndex(applicationZipPath)
                    || StaticApplicationZipFileProvider.HasIndex(packageZipPath);

                if ((hasFolderApplication
                        && System.IO.File.Exists(Path.Combine(normalizedApplicationFolderPath, "index.html")))
                    || zipHasIndex
                    || StaticApplicationZipFileProvider.EmbeddedHasIndex())
                {
                    Response.TrySkipIisCustomErrors = true;
                    Response.Cache.SetNoStore();
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound);
                }

                return await ProxyToEditorHost(pathInfo);
            }
            
            // A request the normalizer marks as the index page falls back to index.html, tried in
            // the same source order. When no index exists anywhere, the request is proxied to the
            // dev server.
            if (hasFolderApplication)
            {
                var folderIndexFilePath = Path.Combine(normalizedApplicationFolderPath, "index.html");
                if (System.IO.File.Exists(folderIndexFilePath))
                {
                    var folderIndexContentType = MimeMapping.GetMimeMapping(folderIndexFilePath);
                    return File(folderIndexFilePath, folderIndexContentType);
                }
            }

            // Try to serve index.html from zip
            if (StaticApplicationZipFileProvider.TryReadFile(applicationZipPath, "index.html", out var indexBytes, out var indexFileName))
            {
                var contentType = MimeMapping.GetMimeMapping(indexFileName);
                return File(indexBytes, contentType);
            }

            if (StaticApplicationZipFileProvider.TryReadFile(packageZipPath, "index.html", out var packageIndexBytes, out var packageIndexFileName))
            {
                return File(packageIndexBytes, MimeMapping.GetMimeMapping(packageIndexFileName));
            }

            if (StaticApplicationZipFileProvider.TryReadEmbeddedFile("index.html", out var embeddedIndexBytes, out var embeddedIndexFileName))
            {
                return File(embeddedIndexBytes, MimeMapping.GetMimeMapping(embeddedIndexFileName));
            }

            // Fallback to proxy for development
            return await ProxyToEditorHost(pathInfo);
        }

        /// <summary>Proxies a request to the editor host (the dev server).</summary>
        private Task<ActionResult> ProxyToEditorHost(string pathInfo)
        {
            var proxyHost = GetEditorHost();
            var normalizedEditorRequestPath = (pathInfo ?? string.Empty).TrimStart('/', '\\');
            var targetUrl = proxyHost.EndsWith("/")
                ? proxyHost + normalizedEditorRequestPath
                : string.IsNullOrEmpty(normalizedEditorRequestPath)
                    ? proxyHost
                    : proxyHost + "/" + normalizedEditorRequestPath;

            // Proxy runs with its defaults, so the caller must be logged in and cookies are
            // forwarded after filtering.
            return Proxy($"{targetUrl}?{HttpContext.Request.QueryString}");
        }

        private void EnsureBrowserIdentityCookie()
        {
            // The resolved value is thrown away. The call is made only for its effect on the
            // current request and response.
            BrowserIdentityCookie.Resolve(HttpContext);
        }

        [OwnsResponseCaching]
        public async Task<ActionResult> IxrovikNext(string pathInfo)
        {
            // IxrovikNext prefixes the path with "_next/" and hands it to Ixrovik, so it gets the
            // same normalization, login checks and source order. For example, "/static/a.js"
            // becomes "_next/static/a.js".
            var normalizedRequestPath = (pathInfo ?? string.Empty).TrimStart('/', '\\');
            var combinedPath = "_next/" + normalizedRequestPath;

            return await Ixrovik(combinedPath);
        }

        [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
        public async Task<ActionResult> UserInfo()
        {
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            // UserInfo builds the editor's startup payload. Each part (history, icons,
            // preferences, favorites) is loaded in its own try block, so one failing store empties
            // only that part and does not fail the whole response.
            var workspaceSettings = _ixrovikSettings.GetWorkspaceSettings();
            var user = _sessions.GetUser();
            var browseHistory = new List<UserBrowseHistoryEntry>();

            // Get browse history
            if (user != null)
            {
                try
                {
                    // The browse history is only loaded when a session user exists. That also
                    // guarantees user is non-null in the icon loop below, which dereferences
                    // user.Name.
                    var history = await _userBrowseHistoryStore.GetUserBrowseHistoryAsync(user.Name);
                    browseHistory = history.ToList();
                }
                catch (Exception ex)
                {
                    _traceLog.Error<IxrovikController>("Error getting browse history", ex);
                    browseHistory = new List<UserBrowseHistoryEntry>();
                }
            }

            // Add icons to browse history
            foreach (var entry in browseHistory)
            {
                try
                {
                    // Only entries the user can read get an icon.
                    if (entry.Store != null
                        && UserFavorites.PersonalContentCoordinates.Read(
                            user.Name, entry.Store, entry.ItemId, entry.ItemLanguage, entry.ItemVersion) != null)
                    {
                        // An icon is looked up only for entries whose stored coordinates the user
                        // can read through PersonalContentCoordinates.Read. A failure for one
                        // entry leaves just that entry without an icon.
                        entry.Icon = GetBrowseHistoryIcon(entry.Store, entry.ItemId.ToString(), entry.ItemLanguage, entry.ItemVersion);
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error<IxrovikController>($"Error getting icon for item {entry.ItemId}", ex);
                    // Continue without icon for this entry
                }
            }

            // Get user preferences
            object preferences = new EmptyPreferencesDto();
            if (user != null)
            {
                try
                {
                    var preferencesJson = _userPreferencesStore.GetUserPreferences(user.Name);
                    // The stored text is parsed into an untyped object, so whatever JSON
                    // SavePreferences stored passes through as it is. A result of null, such as
                    // the literal "null", becomes the empty DTO.
                    preferences = JsonConvert.DeserializeObject(preferencesJson) ?? new EmptyPreferencesDto();
                }
                catch (Exception ex)
                {
                    _traceLog.Error<IxrovikController>("Error getting user preferences", ex);
                    preferences = new EmptyPreferencesDto();
                }
            }

            // Favorites; a failure yields an empty list.
            var favorites = new List<UserFavorites.UserFavoriteResponse>();
            if (user != null)
            {
                try
                {
                    // A failure in the favorites store replaces the list with an empty one, so the
                    // client always receives an array.
                    favorites = await _userFavoritesService.GetUserFavoritesAsync(user.Name);
                }
                catch (Exception ex)
                {
                    _traceLog.Error<IxrovikController>("Error getting user favorites", ex);
                    favorites = new List<UserFavorites.UserFavoriteResponse>();
                }
            }

            // The policies are called with a null name when there is no session user, and each
            // policy decides what that means.
            var sharingEnabled = _sharingPolicy.CanShare(user?.Name);
            var reviewInvitationSelfOnlyReviewer = ToReviewerInfo(_reviewInvitationPolicy.GetSelfOnlyReviewer(user?.Name));
            // Limited preview users never see all translation batches. Because of the
            // short-circuit, the policy is not even asked for them.
            var canViewAllTranslationBatches = user?.IsLimitedPreviewUser != true
                && _translationBatchVisibilityPolicy.CanViewAllBatches(user?.Name);

            var userData = new UserData
            {
                User = user,
                Workspaces = workspaceSettings.ToList(),
                BrowseHistory = browseHistory.ToList(),
                Preferences = preferences,
                Favorites = favorites,
                SharingEnabled = sharingEnabled,
                ReviewInvitationSelfOnlyReviewer = reviewInvitationSelfOnlyReviewer,
                CanViewAllTranslationBatches = canViewAllTranslationBatches,
            };

            // JsonResult is the base controller's helper, used here for every JSON answer. It is
            // distinct from MVC's Json.
            return JsonResult(userData);
        }

        /// <summary>
        /// ToReviewerInfo maps a null restriction to null, which the client reads as "no self-only
        /// reviewer".
        /// </summary>
        private static ReviewerInfo ToReviewerInfo(ReviewInvitationRestriction restriction)
        {
            if (restriction == null)
            {
                return null;
            }

            return new ReviewerInfo
            {
                Name = restriction.Name,
                Email = restriction.Email,
                UserName = restriction.UserName,
            };
        }

        /// <summary>
        /// UserData is the JSON shape UserInfo returns. CanViewAllTranslationBatches defaults to
        /// true, but UserInfo always sets it explicitly.
        /// </summary>
        public class UserData
        {
            public User User { get; set; }
            public List<WorkspaceSettingsDto> Workspaces { get; set; }
            public List<UserBrowseHistoryEntry> BrowseHistory { get; set; }
            public object Preferences { get; set; }
            public List<UserFavorites.UserFavoriteResponse> Favorites { get; set; }
            public bool SharingEnabled { get; set; }
            public ReviewerInfo ReviewInvitationSelfOnlyReviewer { get; set; }
            public bool CanViewAllTranslationBatches { get; set; } = true;
        }

        /// <summary>
        /// Inline @ autocomplete (FR-9/FR-10, #239): the content page's dropdown queries this
        /// server-side provider and gets best-effort user matches. The signed-in caller is
        /// recorded first so the provider always knows at least that user.
        /// </summary>
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Users(string query, int limit = 20)
        {
            // Unlike many actions here, user search does not admit preview users. Only an
            // authorized editor can list other users.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var trimmed = (query ?? string.Empty).Trim();
            // The query is trimmed before the length check. For example, " a " becomes "a", which
            // is too short and yields an empty array.
            if (trimmed.Length < 2)
            {
                // A too-short query is an empty result.
                return JsonResult(Array.Empty<Ixrovik.Models.TaskAssignableUser>());
            }

            // The limit is clamped to between 1 and 50. For example, 0 becomes 1, 20 stays 20 and
            // 200 becomes 50.
            var take = Math.Max(1, Math.Min(limit, 50));
            try
            {
                if (_userSearchService == null)
                {
                    return JsonResult(Array.Empty<Ixrovik.Models.TaskAssignableUser>());
                }

                // The caller is recorded before the search runs, so the provider already knows the
                // signed-in user when it matches.
                _userSearchService.RecordCurrentUser();
                var results = await _userSearchService.SearchAsync(trimmed, take);
                // Null results are dropped. The avatar URL uses ?. on _avatarService, so a missing
                // avatar service leaves AvatarUrl null instead of failing the search.
                var projected = results
                    .Where(u => u != null)
                    .Select(u => new Ixrovik.Models.TaskAssignableUser
                    {
                        UserName = u.UserName,
                        DisplayName = u.DisplayName,
                        Email = u.Email,
                        AvatarUrl = _avatarService?.Resolve(u.UserName),
                    })
                    .ToList();

                return JsonResult(projected);
            }
            catch (Exception ex)
            {
                // The log keeps the query and the exception. The caller only gets a generic 500.
                _traceLog.Error<IxrovikController>("Error searching users (query=" + trimmed + "): " + ex.Message, ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Error searching users");
            }
        }

        [HttpPost]
        public ActionResult SavePreferences()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Validate license before proceeding
            try
            {
                // A license failure surfaces as UnauthorizedAccessException and becomes 403. Any
                // other exception from EnsureValidLicense is not caught here.
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<IxrovikController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            var user = _sessions.GetUser();
            if (user == null)
            {
                return new HttpUnauthorizedResult();
            }

            // Read raw JSON from request body
            var requestBody = new StreamReader(Request.InputStream).ReadToEnd();

            // An empty or whitespace body is refused. Otherwise the body is stored verbatim,
            // without checking that it is JSON; UserInfo later parses it and falls back to the
            // empty DTO if that fails.
            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Preferences cannot be empty");
            }

            try
            {
                _userPreferencesStore.SaveUserPreferences(user.Name, requestBody);

                return JsonResult(new SuccessMessageResponse
                {
                    Success = true,
                    Message = "Preferences saved successfully"
                });
            }
            catch (Exception ex)
            {
                // The exception message is included in the error text returned to the client.
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to save preferences: " + ex.Message);
            }
        }

        [HttpGet]
        [OwnsResponseCaching]
        public ActionResult Avatar(string user, string v = null)
        {
            // Require a logged-in identity for the render; in practice the editor
            // and console are the only callers.
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            // A blank user name is answered as not found, the same as an unknown one.
            if (string.IsNullOrWhiteSpace(user))
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            var viewer = _userContext.UserName;

            // A subject the viewer may not see, or that has no account, is reported as not found.
            try
            {
                // A subject the viewer may not see, an account that does not exist and an
                // exception in either check all return the same 404. The response therefore never
                // shows which case applied.
                if (!_userVisibilityPolicy.CanViewUser(viewer, user)
                    || !Security.ContentSubjects.ExistsAccount(user))
                {
                    _traceLog.Warn<IxrovikController>("[Avatar] Returning not found: subject unavailable to viewer");
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound);
                }
            }
            catch
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            try
            {
                var storedAvatar = _userAvatarStore.GetAvatar(user);
                // A stored record with no image bytes is treated like a missing avatar.
                if (storedAvatar == null || storedAvatar.ImageData == null || storedAvatar.ImageData.Length == 0)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound);
                }

                // Avatars are immutable per uploaded image, so clients may cache them for long.
                Response.Cache.SetCacheability(HttpCacheability.Private);
                // The image may be cached for 365 days and is marked immutable. Private
                // cacheability keeps shared caches from storing one user's avatar response.
                Response.Cache.SetMaxAge(TimeSpan.FromDays(365));
                Response.Cache.AppendCacheExtension("immutable");
                var nowUtc = DateTime.UtcNow;
                // A stored timestamp ahead of the server clock is clamped to now, so Last-Modified
                // never lies in the future. The ETag still uses the raw stored ticks, so it
                // changes with every upload.
                var lastModified = storedAvatar.UpdatedAt <= nowUtc
                    ? storedAvatar.UpdatedAt
                    : nowUtc;
                Response.Cache.SetLastModified(lastModified);
                Response.Cache.SetETag("\"" + storedAvatar.UpdatedAt.Ticks + "\"");
                // nosniff makes browsers trust the stored content type, which UploadAvatar derived
                // from the image's leading bytes.
                Response.AppendHeader("X-Content-Type-Options", "nosniff");

                return File(storedAvatar.ImageData, storedAvatar.ContentType);
            }
            catch (Exception avatarEx)
            {
                _traceLog.Error<IxrovikController>("Error serving avatar for " + user + ": " + avatarEx.Message, avatarEx);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
            }
        }

        [HttpPost]
        public ActionResult UploadAvatar()
        {
            // Signed-in users change their own avatar from the editor's header pill.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Upload runs in this order: the login check, a session user with a name, refusal of
            // preview users, presence of a file, the size limit, then a content check by magic
            // bytes. Nothing is stored until all of them pass.
            var user = _sessions.GetUser();

            if (user == null || string.IsNullOrWhiteSpace(user.Name))
            {
                return new HttpUnauthorizedResult();
            }

            if (user.IsLimitedPreviewUser)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Avatar upload is not available for preview users.");
            }

            // Only the first uploaded file is used. An empty file is treated as no file.
            if (Request.Files.Count == 0 || Request.Files[0] == null || Request.Files[0].ContentLength == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "No image uploaded.");
            }

            var file = Request.Files[0];
            // The declared length is checked before reading, so a body over 1,048,576 bytes is
            // never copied into memory.
            if (file.ContentLength > MaxAvatarUploadBytes)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Image is too large (max 1 MB).");
            }

            byte[] imageData;
            using (var inputStream = new MemoryStream())
            {
                // The whole upload is read into a byte array, because both the type check and the
                // store need the full bytes.
                file.InputStream.CopyTo(inputStream);
                imageData = inputStream.ToArray();
            }

            // The type comes from the leading bytes, not from the upload's declared content type
            // or file name.
            var contentType = DetectAvatarImageContentType(imageData);
            if (contentType == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Unsupported image type. Use PNG, JPEG, WebP, or GIF.");
            }

            try
            {
                // The avatar is saved first and then the cached URL is invalidated, so Resolve
                // computes a fresh URL rather than returning the old one. The session refresh and
                // broadcast then push that new URL to this user's open sessions.
                _userAvatarStore.SaveAvatar(user.Name, imageData, contentType);

                // Drop this instance's stale URL before the response resolves its own.
                _avatarService.Invalidate(user.Name);

                var avatarUrl = _avatarService.Resolve(user.Name);
                _sessions.RefreshUserAvatar(user.Name, avatarUrl);
                _sessions.BroadcastSessions(user.Name, _ixrovikSettings.IsolateSessions());

                return JsonResult(new AvatarUploadResponse { AvatarUrl = avatarUrl });
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Error saving avatar for " + user.Name + ": " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to save avatar.");
            }
        }

        /// <summary>
        /// The limit is 1024 × 1024 = 1,048,576 bytes, which matches the "max 1 MB" message.
        /// </summary>
        private const int MaxAvatarUploadBytes = 1024 * 1024;

        /// <summary>
        /// At least 12 bytes are required, because the WebP check reads indices 8 to 11. The checks
        /// run in order and the first match wins. Anything unmatched returns null, which
        /// UploadAvatar turns into a 400.
        /// </summary>
        private static string DetectAvatarImageContentType(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 12)
            {
                return null;
            }

            // PNG
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
            {
                return "image/png";
            }

            // JPEG
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                return "image/jpeg";
            }

            // GIF
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38
                && (bytes[4] == 0x37 || bytes[4] == 0x39)
                && bytes[5] == 0x61)
            {
                return "image/gif";
            }

            // WebP (RIFF....WEBP)
            if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
                && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            {
                return "image/webp";
            }

            return null;
        }

        [ActionName("settings")]
        public ActionResult GetSettings()
        {
            // Allow reviewer-preview sessions through. They still hit explicit
            // authorization on the actions they can actually use.
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // The settings are never cached by the browser, but the server reuses one snapshot
                // for the cache's TTL.
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.Cache.SetNoStore();

                // The snapshot is built once per TTL (#1210).
                var snapshot = EditorSettingsCache.Value.GetValue("default");
                // The serving mode is written onto the cached snapshot on each call, just before
                // it is returned.
                snapshot.FrontendServingMode = GetFrontendServingMode();

                return JsonResult(snapshot);
            }
            catch (Exception loadEx)
            {
                // Failure is still answered with 200 and an empty settings DTO, so the editor can
                // start with its defaults.
                _traceLog.Error<IxrovikController>("Failed to load editor settings", loadEx);
                return JsonResult(new IxrovikSettingsDto());
            }
        }

        /// <summary>
        /// Drops the cached editor settings snapshot (<see cref="EditorSettingsCache"/>, #1210).
        /// </summary>
        internal static void ForgetEditorSettingsSnapshot()
        {
            // The cache is only cleared if it was already built, so forgetting the snapshot never
            // triggers a settings build.
            if (EditorSettingsCache.IsValueCreated)
            {
                EditorSettingsCache.Value.Clear();
            }
        }

        /// <summary>
        /// Builds the editor settings from the typed settings stores, with fallbacks for
        /// missing stores.
        /// </summary>
        private static IxrovikSettingsDto BuildEditorSettingsSnapshot()
        {
            // BuildEditorSettingsSnapshot treats every store as optional. A missing service leaves
            // its fields null or at the defaults given below, so the snapshot can always be built.
            var ixrovikSettings = ServiceLocator.ServiceProvider.GetService(typeof(IxrovikSettings)) as IxrovikSettings;
            var rootSettings = (ServiceLocator.ServiceProvider.GetService(typeof(IRootSettingsStore)) as IRootSettingsStore)?.Get();

            var settingsStore = ServiceLocator.ServiceProvider.GetService(typeof(IAgentProfileStore)) as IAgentProfileStore;
            // The profile ids fall back to SettingsDefaults, so these two ids are always present
            // in the output even when no settings service exists.
            var commentResolveProfileId = ixrovikSettings?.GetCommentResolveProfileId()
                ?? SettingsDefaults.DefaultCommentResolveProfileId;
            // The profile is looked up by id. When it is missing, both CommentResolveProfileName
            // and its fallback Key are null.
            var commentResolveProfile = settingsStore?.Get(new SettingsId(commentResolveProfileId));

            var aiTextEditSettings = (ServiceLocator.ServiceProvider.GetService(typeof(IAiTextEditSettingsStore)) as IAiTextEditSettingsStore)?.Get();

            var validationFixProfileId = ixrovikSettings?.GetValidationFixProfileId()
                ?? SettingsDefaults.DefaultValidationFixProfileId;
            var validationFixProfile = settingsStore?.Get(new SettingsId(validationFixProfileId));

            var settings = new IxrovikSettingsDto
            {
                ItemNameValidation = HostSettings.GetSetting("ItemNameValidation"),
                InvalidItemNameChars = HostSettings.GetSetting("InvalidItemNameChars"),
                MaxItemNameLength = HostSettings.GetIntSetting("MaxItemNameLength", 100),
                DefaultComponentsFolderName = ixrovikSettings?.GetDefaultComponentsFolderName(),
                EnvironmentLabel = rootSettings?.EnvironmentLabel,
                EnvironmentColor = rootSettings?.EnvironmentColor,
                AiTextEditProfileId = aiTextEditSettings?.AgentProfileId is Guid aiTextEditProfileId
                    ? Utils.ContentIdFormat.Braced(aiTextEditProfileId)
                    : null,
                CommentResolveProfileId = commentResolveProfileId.ToString("D"),
                CommentResolveProfileName = !string.IsNullOrWhiteSpace(commentResolveProfile?.GetField("Display Title"))
                    ? commentResolveProfile.GetField("Display Title")
                    : commentResolveProfile?.Key,
                ValidationFixProfileId = validationFixProfileId.ToString("D"),
                ValidationFixProfileName = !string.IsNullOrWhiteSpace(validationFixProfile?.GetField("Display Title"))
                    ? validationFixProfile.GetField("Display Title")
                    : validationFixProfile?.Key,
                ShowMinimap = ixrovikSettings?.ShowMinimap() ?? true,
                ItemCloningEnabled = HostSettings.GetBoolSetting("ItemCloning.Enabled", true),
                EnableWebSocketTransport = ixrovikSettings?.EnableWebSocketTransport() ?? true,
                EnableSseFallback = ixrovikSettings?.EnableSseFallbackTransport() ?? true,
            };

            return settings;
        }

        private string GetFrontendServingMode()
        {
            var frontendServing = ServiceLocator.ServiceProvider?.GetService<Hosting.EditorFrontendServing>();
            // A missing serving service, or any mode other than the two listed, reports null.
            switch (frontendServing?.Mode)
            {
                case Hosting.EditorFrontendServingMode.StaticFiles:
                    return "static";
                case Hosting.EditorFrontendServingMode.DevelopmentServer:
                    return "development";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Icons are cached for five minutes in the process-wide default MemoryCache. The key does
        /// not include the user, so one resolved icon is shared by all users. UserInfo checks read
        /// access before asking for an icon.
        /// </summary>
        private static readonly TimeSpan BrowseHistoryIconCacheDuration = TimeSpan.FromMinutes(5);
        private const string BrowseHistoryIconCacheKeyPrefix = "Ixrovik.BrowseHistoryIcon:";
        private static readonly System.Runtime.Caching.MemoryCache Cache =
            System.Runtime.Caching.MemoryCache.Default;

        /// <summary>The editor settings payload, snapshotted for the default TTL (#1210).</summary>
        private static readonly Lazy<Utils.TtlValueCache<string, IxrovikSettingsDto>> EditorSettingsCache =
            new Lazy<Utils.TtlValueCache<string, IxrovikSettingsDto>>(() =>
            {
                // The factory ignores the key, and GetSettings only ever uses "default". The
                // Invalidated subscription is made once, when the Lazy value is first built, and
                // stays in place for the life of the process.
                var cache = new Utils.TtlValueCache<string, IxrovikSettingsDto>(
                    Settings.Caching.CachedSettingsStore.DefaultTtl,
                    _ => BuildEditorSettingsSnapshot());

                // A settings save must not keep the feature running on stale values.
                Settings.ItemBacked.SettingsCacheInvalidator.Invalidated += cache.Clear;
                return cache;
            });

        /// <summary>
        /// A resolved icon, shared by every editor for a few minutes. Items without a
        /// readable icon are not cached.
        /// </summary>
        private string GetBrowseHistoryIcon(string store, string itemId, string languageName, int version)
        {
            // Blank store or item id returns null without touching the cache.
            if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(itemId))
            {
                return null;
            }

            // The key is the prefix plus a JSON array of the coordinates. For example, store
            // "master", id "abc", language "en" and version 2 give
            // Ixrovik.BrowseHistoryIcon:["master","abc","en",2]. JSON keeps the parts separate
            // even when a value contains a delimiter.
            var cacheKey = BrowseHistoryIconCacheKeyPrefix + JsonConvert.SerializeObject(new object[]
            {
                store, itemId, languageName, version,
            });
            var cached = Cache.Get(cacheKey) as string;
            if (cached != null)
            {
                return cached;
            }

            var icon = ReadBrowseHistoryIcon(store, itemId, languageName, version);
            // A null icon is not cached, so an item without a readable icon is read again on the
            // next request.
            if (icon == null)
            {
                return null;
            }

            // The expiry is absolute: the entry drops five minutes after it is stored, however
            // often it is read.
            Cache.Set(cacheKey, icon ?? string.Empty, new System.Runtime.Caching.CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.Add(BrowseHistoryIconCacheDuration),
            });
            return icon;
        }

        internal static string ReadBrowseHistoryIcon(string store, string itemId, string languageName, int version)
        {
            // Guid.Parse throws on a non-GUID id. UserInfo catches that for each entry and leaves
            // the entry without an icon.
            var id = Guid.Parse(itemId);

            // Validate the coordinates before reading.
            UserFavorites.PersonalContentCoordinates.Validate(store, id, languageName, version);

            // The item read must match the stored coordinates.
            var source = ContractRowReads.Describe(store, id, languageName, version);
            // The item description read from the store must match the requested store, id,
            // language and version. If it does not, no icon is returned.
            if (!UserFavorites.PersonalContentCoordinates.Matches(source, store, id, languageName, version))
            {
                return null;
            }

            return UserFavorites.PersonalContentCoordinates.Icon(store, id, languageName, version);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Client([System.Web.Http.FromBody] ClientMessage clientInfo)
        {
            // Client checks run in this order: login, license, session id, revocation, ownership,
            // browser ownership, then client info is applied. Each failure returns early, so
            // nothing is registered for a request that fails a check.
            if (!IsAuthorized()) return new System.Web.Mvc.HttpUnauthorizedResult();

            // Validate license before proceeding
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<IxrovikController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // A missing body or a session id that is not a GUID is refused with 400.
            if (clientInfo == null || !Guid.TryParse(clientInfo.SessionId, out var sessionId))
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");

            // An unknown id creates a new session, so this call both registers and updates
            // sessions.
            var session = _sessions.GetOrAddSession(sessionId);
            // The licensed seat count, or null when there is no license, is what lets a revoked
            // session be reactivated.
            var licenseInfo = _licenseService.GetLicense();

            // P2.T5 (#573): reject requests for a revoked session unless it can be reactivated.
            if (session.IsRevoked &&
                !_sessions.TryClearRevokedSessionForReactivation(session, licenseInfo?.MaxConcurrentUsers))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Session revoked");
            }

            // A session owned by another user answers 409. A session whose user is a limited
            // preview user can be used by any caller.
            if (_userContext.UserName != session.User.Name &&
                !session.User.IsLimitedPreviewUser)
                return ErrorResult(HttpStatusCode.Conflict, SessionOwnershipConflictSummary);

            var consumerBrowserId = BrowserIdentityCookie.Resolve(HttpContext);
            var bypassOwnership = BrowserIdentityCookie.IsOwnershipBypassRequested(HttpContext);
            // When a session is claimed for this browser, sessions revoked as a result are
            // notified and disconnected. The current session is filtered out so it never
            // disconnects itself.
            if (_sessions.RegisterBrowserOwnership(session, consumerBrowserId, bypassOwnership, out var revokedSessions))
            {
                await _sessions.NotifyAndDisconnectSessionsAsync(
                    revokedSessions.Where(existing => existing.SessionId != session.SessionId),
                    "Logged in from another browser",
                    _ixrovikSettings.IsolateSessions());
            }

            Websockets.ApplyClientInfo(session, clientInfo, _sessions, _ixrovikSettings.IsolateSessions());
            return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Reconnect([System.Web.Http.FromBody] ReconnectRequest request)
        {
            // Reconnect differs from Client in several ways. It skips the license check, requires
            // a browser identity, answers a foreign session with 401 and not 409, clears
            // revocation, forces a takeover and always broadcasts.
            if (!IsAuthorized()) return new System.Web.Mvc.HttpUnauthorizedResult();
            // A missing body, or a sessionId the binder left at Guid.Empty, is refused with 400.
            if (request == null || request.SessionId == Guid.Empty)
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
            var consumerBrowserId = BrowserIdentityCookie.Resolve(HttpContext);
            if (string.IsNullOrWhiteSpace(consumerBrowserId))
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.BadRequest, "Browser identity is required");

            var session = _sessions.GetOrAddSession(request.SessionId);
            if (_userContext.UserName != session.User.Name &&
                !session.User.IsLimitedPreviewUser)
                return new HttpUnauthorizedResult();

            // Reconnect is an explicit user takeover: clear any server-side
            // revocation marker so the UI can reactivate its own orphaned
            // session without an admin clicking "Delete session".
            if (session.IsRevoked)
            {
                _sessions.ClearLocalRevocationForTakeover(session);
            }

            var bypassOwnership = BrowserIdentityCookie.IsOwnershipBypassRequested(HttpContext);
            // forceTakeover true lets this browser take the session even when another browser
            // holds it. The other sessions revoked as a result are told why and then disconnected.
            if (_sessions.RegisterBrowserOwnership(session, consumerBrowserId, bypassOwnership, forceTakeover: true, out var revokedSessions))
            {
                await _sessions.NotifyAndDisconnectSessionsAsync(
                    revokedSessions.Where(existing => existing.SessionId != session.SessionId),
                    "Session reconnected from another browser",
                    _ixrovikSettings.IsolateSessions());
            }

            // Every session of the user is notified of the new state, whether or not any other
            // session was revoked.
            _sessions.BroadcastSessions(session.User.Name, _ixrovikSettings.IsolateSessions());

            return JsonResult(new SessionReconnectResponse
            {
                Succeeded = true,
                SessionId = session.SessionId,
            });
        }

        /// <summary>
        /// ReconnectRequest binds the JSON field sessionId. A missing or malformed value leaves
        /// Guid.Empty, which Reconnect refuses.
        /// </summary>
        public class ReconnectRequest
        {
            [Newtonsoft.Json.JsonProperty("sessionId")]
            public Guid SessionId { get; set; }
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Status()
        {
            // Allow reviewer-preview sessions through; the review workflow needs
            // this endpoint to render the iframe.
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            // ?refresh=true opts into a fresh license-server round-trip (used by the
            // admin's manual refresh).
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            // The headers stop any cache from reusing status. The expiry set a minute in the past
            // covers clients that ignore Cache-Control.
            Response.Cache.SetNoStore();
            Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            Response.Cache.SetExpires(DateTime.UtcNow.AddMinutes(-1));
            // Only "true" or "1", in any case, force a refresh. Any other value, or no value at
            // all, uses the cached license check.
            var forceRefresh = string.Equals(Request.QueryString["refresh"], "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Request.QueryString["refresh"], "1", StringComparison.OrdinalIgnoreCase);

            var embeddingIndexManager = ServiceLocator.ServiceProvider.GetService(typeof(IEmbeddingIndexManager)) as IEmbeddingIndexManager;
            var userDirectoryStore = ServiceLocator.ServiceProvider.GetService(typeof(UserDirectoryStore)) as UserDirectoryStore;
            var agentMemoryStore = ServiceLocator.ServiceProvider.GetService(typeof(AgentMemoryStore)) as AgentMemoryStore;
            // A forced refresh passes false and every other call passes true, the same value
            // GetLicenseStatus always passes.
            var licenseResult = _licenseService.ValidateLicense(!forceRefresh);

            // The optional services may be null here. They are passed on as they are for
            // SystemStatusBuilder to report.
            var status = await SystemStatusBuilder.BuildAsync(
                _editOperationSqlStore,
                _userBrowseHistoryStore,
                _userPreferencesStore,
                _userAvatarStore,
                _migrationService,
                forceRefresh,
                _ixrovikSettings,
                embeddingIndexManager,
                licenseResult,
                userDirectoryStore,
                agentMemoryStore,
                ServiceLocator.ServiceProvider.GetService(typeof(ISetupStateProvider)) as ISetupStateProvider,
                ServiceLocator.ServiceProvider.GetService(typeof(IAiModelStore)) as IAiModelStore,
                ServiceLocator.ServiceProvider.GetService(typeof(ISearchSettingsStore)) as ISearchSettingsStore);

            return JsonResult(status);

        }

        [System.Web.Mvc.HttpGet]
        public System.Web.Mvc.ActionResult Health()
        {
            // Health needs no login. It answers 503 unless a database readiness service exists and
            // reports ready, so a host without that service never reports healthy.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetNoStore();

            var readiness = ServiceLocator.ServiceProvider.GetService(typeof(Services.IIxrovikDatabaseReadiness)) as Services.IIxrovikDatabaseReadiness;
            var databaseStatus = readiness?.GetStatus();
            if (databaseStatus?.IsReady != true)
            {
                return new HttpStatusCodeResult(HttpStatusCode.ServiceUnavailable, "Unavailable");
            }

            return new HttpStatusCodeResult(HttpStatusCode.OK, "OK");
        }

        /// <summary>
        /// Proxy endpoint for license requests (client-server communication)
        /// </summary>
        /// <returns>Proxied response from license server</returns>
        [System.Web.Mvc.HttpPost]
        [System.Web.Mvc.ActionName("license-request")]
        public async Task<System.Web.Mvc.ActionResult> ProxyLicenseRequest()
        {
            // A non-null result is the finished 401, 403 or 429 answer and is returned directly.
            // Null means the caller is an administrator within the rate budget.
            var rateLimitResult = EnsureLicenseAdminAndThrottle("license-request");
            if (rateLimitResult != null)
            {
                return rateLimitResult;
            }

            try
            {
                // The license server address comes from the license service on every call. An
                // empty address answers 400 before anything is read or sent.
                var licenseServerUrl = _licenseService.GetLicenseServerUrl();
                _traceLog.Info<IxrovikController>($"License server URL from service: {licenseServerUrl ?? "(null)"}");

                if (string.IsNullOrEmpty(licenseServerUrl))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "License server URL not configured");
                }

                // Read request body
                string requestBody;
                // The browser's body is forwarded unchanged. Unlike verify-code, no claims are
                // added here.
                using (var reader = new StreamReader(Request.InputStream))
                {
                    requestBody = reader.ReadToEnd();
                }

                // Build target URL
                var targetUrl = licenseServerUrl.TrimEnd('/') + "/api/license/request";
                _traceLog.Info<IxrovikController>($"Proxying license request to: {targetUrl}");

                // Create proxy request
                var request = (HttpWebRequest)WebRequest.Create(targetUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Headers["X-Api-Version"] = "v2";

                // Write request body
                var requestBytes = Encoding.UTF8.GetBytes(requestBody);
                // ContentLength is set before the request stream is opened, because HttpWebRequest
                // needs it fixed before the body is written.
                request.ContentLength = requestBytes.Length;
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                // Get response
                var webResponse = await request.GetResponseAsync();
                using (var response = (HttpWebResponse)webResponse)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseBody = await reader.ReadToEndAsync();

                    // Return response to client
                    Response.ContentType = "application/json";
                    // The license server's status is passed through, so its 2xx or other successes
                    // reach the client unchanged.
                    Response.StatusCode = (int)response.StatusCode;
                    return Content(responseBody, "application/json");
                }
            }
            catch (WebException webEx)
            {
                // Log detailed error information
                _traceLog.Error<IxrovikController>($"Error proxying license request", webEx);
                
                // Try to read error response
                if (webEx.Response is HttpWebResponse httpResponse)
                {
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var errorBody = reader.ReadToEnd();
                        Response.ContentType = "application/json";
                        Response.StatusCode = (int)httpResponse.StatusCode;
                        Response.TrySkipIisCustomErrors = true;
                        return Content(errorBody, "application/json");
                    }
                }
                
                // Log full exception details
                _traceLog.Error<IxrovikController>($"WebException details: {webEx.Message}, Status: {webEx.Status}", webEx);
                
                // Failures with no response, such as DNS or connection errors, become 500 with the
                // exception message.
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to proxy license request: {webEx.Message}");
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>($"Error proxying license request", ex);
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to proxy license request: {ex.Message}");
            }
        }

        /// <summary>
        /// Proxy endpoint for submitting a code to the license server and obtaining a
        /// signed license in exchange (#240).
        /// </summary>
        [System.Web.Mvc.HttpPost]
        [System.Web.Mvc.ActionName("license-verify-code")]
        public async Task<System.Web.Mvc.ActionResult> ProxyLicenseVerifyCode()
        {
            // verify-code shares the license-request guard but has its own rate budget, because
            // the endpoint name is part of the limiter key.
            var rateLimitResult = EnsureLicenseAdminAndThrottle("license-verify-code");
            if (rateLimitResult != null)
            {
                return rateLimitResult;
            }

            try
            {
                var licenseServerUrl = _licenseService.GetLicenseServerUrl();
                if (string.IsNullOrEmpty(licenseServerUrl))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "License server URL not configured");
                }

                // Read request body
                string requestBody;
                using (var reader = new StreamReader(Request.InputStream))
                {
                    requestBody = reader.ReadToEnd();
                }

                // Inject installation identity claims (#731/#736), merged into the
                // incoming JSON body.
                var injectedClaims = JObject.Parse(requestBody);
                injectedClaims["machineName"] = Environment.MachineName ?? "";
                injectedClaims["licenseOwner"] = _licenseService.GetCmsLicenseOwner() ?? "";
                // Build date of this installation (#427).
                injectedClaims["ixrovikBuildDate"] = _licenseService.GetBuildDate().ToString("O");
                requestBody = injectedClaims.ToString();

                var targetUrl = licenseServerUrl.TrimEnd('/') + "/api/license/verify-code";
                _traceLog.Info<IxrovikController>($"Proxying license code verification to: {targetUrl}");

                var request = (HttpWebRequest)WebRequest.Create(targetUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Headers["X-Api-Version"] = "v2";

                var requestBytes = Encoding.UTF8.GetBytes(requestBody);
                request.ContentLength = requestBytes.Length;
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                var webResponse = await request.GetResponseAsync();
                using (var response = (HttpWebResponse)webResponse)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseBody = await reader.ReadToEndAsync();
                    Response.ContentType = "application/json";
                    Response.StatusCode = (int)response.StatusCode;
                    return Content(responseBody, "application/json");
                }
            }
            catch (WebException webEx)
            {
                _traceLog.Error<IxrovikController>("Error proxying license code verification", webEx);

                if (webEx.Response is HttpWebResponse httpResponse)
                {
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var errorBody = reader.ReadToEnd();
                        Response.ContentType = "application/json";
                        Response.StatusCode = (int)httpResponse.StatusCode;
                        Response.TrySkipIisCustomErrors = true;
                        return Content(errorBody, "application/json");
                    }
                }

                _traceLog.Error<IxrovikController>($"WebException details: {webEx.Message}, Status: {webEx.Status}", webEx);
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to proxy license code verification: {webEx.Message}");
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Error proxying license code verification", ex);
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to proxy license code verification: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets license status for client-side validation
        /// </summary>
        /// <returns>License status information</returns>
        [System.Web.Mvc.HttpGet]
        [System.Web.Mvc.ActionName("license-status")]
        public System.Web.Mvc.ActionResult GetLicenseStatus()
        {
            // Allow reviewer-preview sessions through so the review iframe can render
            // the toolbar's license-aware UI.
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // The cached validation is used. Non-admin callers get a null current user count,
                // so only administrators see seat usage.
                var licenseInfo = _licenseService.ValidateLicense(true);
                var isAdministrator = _userContext.IsAdministrator;

                var status = new LicenseStatusDto
                {
                    IsValid = licenseInfo.IsValid,
                    Status = licenseInfo.Status,
                    Message = licenseInfo.Message,
                    LicenseType = licenseInfo.License?.Type,
                    CompanyName = licenseInfo.License?.CompanyName,
                    Features = licenseInfo.License?.Features,
                    ExpiresAt = licenseInfo.ExpiresAt,
                    DaysRemaining = licenseInfo.DaysRemaining,
                    MaxConcurrentUsers = licenseInfo.License?.MaxConcurrentUsers,
                    CurrentLicenseUserCount = isAdministrator
                        ? (int?)_sessions.GetActiveLicenseUserCount()
                        : null,
                    BuildDate = _licenseService.GetBuildDate(),
                    LicensingDisabled = licenseInfo.Status == "disabled"
                };

                return JsonResult(status);
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Error getting license status", ex);
                // A failure still answers 200, with an invalid "error" status, so the toolbar can
                // render a license warning instead of breaking.
                return JsonResult(new LicenseStatusDto
                {
                    IsValid = false,
                    Status = "error",
                    Message = "Failed to check license status"
                });
            }
        }
        /// <summary>
        /// Stores a license
        /// </summary>
        /// <returns>Result of license storage operation</returns>
        [System.Web.Mvc.HttpPost]
        [System.Web.Mvc.ActionName("license-store")]
        public ActionResult StoreLicense()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Storing a license is a server configuration change and must remain administrator-only.
            if (!_userContext.IsAdministrator)
            {
                // A denial is logged with the user and the client address taken from
                // GetClientIpAddress.
                _traceLog.Warn<IxrovikController>("[license-store] denied for non-admin user='" + (_userContext.UserName ?? "(anonymous)") + "' from " + GetClientIpAddress());
                return new HttpStatusCodeResult(403, "Administrator access required");
            }

            var admin = _userContext.UserName ?? "(unknown)";
            var clientIp = GetClientIpAddress();

            try
            {
                // Read request body
                var requestBody = new StreamReader(Request.InputStream).ReadToEnd();

                if (string.IsNullOrWhiteSpace(requestBody))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "License data is required");
                }

                // Store license
                if (_licenseService.TryStoreLicense(requestBody, out var failureReason))
                {
                    _traceLog.Info<IxrovikController>("[license-store] License stored by admin='" + admin + "' from " + clientIp);
                    return JsonResult(new SuccessMessageResponse
                    { 
                        Success = true, 
                        Message = "License stored successfully" 
                    });
                }
                else
                {
                    // A stored license is server configuration; record every rejection with
                    // the requesting administrator and the validator's precise reason.
                    _traceLog.Warn<IxrovikController>($"[license-store] Rejected store attempt by admin='{admin}' from {clientIp}: {failureReason ?? "validation failed"}");

                    var message = string.IsNullOrWhiteSpace(failureReason)
                        ? "Failed to store license - validation failed"
                        : "Failed to store license: " + failureReason;
                    return ErrorResult(HttpStatusCode.BadRequest, message);
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("[license-store] Error storing license for admin='" + admin + "' from " + clientIp, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to store license");
            }
        }

        private ActionResult EnsureLicenseAdminAndThrottle(string endpointName)
        {
            var clientIp = GetClientIpAddress();

            if (!IsAuthorized())
            {
                _traceLog.Warn<IxrovikController>($"[{endpointName}] denied unauthenticated request from {clientIp}");
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                _traceLog.Warn<IxrovikController>($"[{endpointName}] denied non-admin user='{_userContext.UserName ?? "(unknown)"}' from {clientIp}");
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Administrator access required");
            }

            var userName = _userContext.UserName ?? "(unknown)";
            var key = $"{endpointName}|{userName}|{clientIp}";
            if (!LicenseProxyRateLimiter.TryAcquire(key, out var retryAfterSeconds))
            {
                _traceLog.Warn<IxrovikController>($"[{endpointName}] rate-limited admin='{userName}' from {clientIp}, retry in {retryAfterSeconds}s");
                Response.AddHeader("Retry-After", retryAfterSeconds.ToString());
                Response.TrySkipIisCustomErrors = true;
                // The 429 status is set on Response directly, and the JSON body carries the same
                // retry delay as the Retry-After header.
                Response.StatusCode = (int)HttpStatusCode.TooManyRequests;
                return JsonResult(new RateLimitResponse
                {
                    Status = "rate_limited",
                    Message = "Too many license-server requests. Please retry later.",
                    RetryAfterSeconds = retryAfterSeconds,
                });
            }

            _traceLog.Info<IxrovikController>($"[{endpointName}] admin='{userName}' from {clientIp}");
            return null;
        }

        private string GetClientIpAddress()
        {
            try
            {
                var forwarded = Request?.Headers?["X-Forwarded-For"];
                if (!string.IsNullOrWhiteSpace(forwarded))
                {
                    var first = forwarded.Split(',')[0].Trim();
                    if (!string.IsNullOrEmpty(first))
                    {
                        return first;
                    }
                }
                return Request?.UserHostAddress ?? "(unknown)";
            }
            catch
            {
                return "(unknown)";
            }
        }
        /// <summary>
        /// Clears the license validation cache
        /// </summary>
        /// <returns>Success response</returns>
        [System.Web.Mvc.HttpPost]
        [System.Web.Mvc.ActionName("license-clear-cache")]
        public System.Web.Mvc.ActionResult ClearLicenseCache()
        {
            // Clearing the cache requires only a login, with no administrator check. The next
            // license validation then runs fresh.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            _licenseService.ClearCache();

            return JsonResult(new SuccessResponse { Success = true });
        }

        [HttpGet]
        [ActionName("clusterinstances")]
        public ActionResult GetClusterInstances()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            // Both services are optional. Without the runtime, options are read from
            // configuration. Without the registry store, the instance and session lists are empty.
            var clusterRuntime = ServiceLocator.ServiceProvider?.GetService(typeof(ClusterRuntime)) as ClusterRuntime;
            var registryStore = ServiceLocator.ServiceProvider?.GetService(typeof(IClusterRegistryStore)) as IClusterRegistryStore;
            var options = clusterRuntime?.Options ?? ClusterOptions.FromConfiguration();
            // A zero TTL in options means unset: instances then get 15 seconds and sessions 45.
            var ttl = options.InstanceHeartbeatTtl == default(TimeSpan) ? TimeSpan.FromSeconds(15) : options.InstanceHeartbeatTtl;
            var sessionTtl = options.SessionHeartbeatTtl == default(TimeSpan) ? TimeSpan.FromSeconds(45) : options.SessionHeartbeatTtl;
            var now = DateTime.UtcNow;
            var instances = registryStore?.GetRegisteredInstances() ?? new List<ClusterInstanceRoute>();
            var liveSessions = registryStore?.GetLiveSessions(sessionTtl) ?? new List<ClusterSessionRoute>();
            // Live sessions are grouped by instance id, ignoring case, and sessions with a blank
            // instance id are dropped. ToClusterInstanceDto then looks up each instance's sessions
            // in this dictionary.
            var sessionsByInstance = liveSessions
                .Where(session => !string.IsNullOrWhiteSpace(session.InstanceId))
                .GroupBy(session => session.InstanceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            var localSessions = _sessions?.GetConnectedSessions().ToList() ?? new List<EditSession>();

            var response = new ClusterInstancesResponse
            {
                CurrentInstanceId = options.InstanceId,
                InternalBaseUrl = options.InternalBaseUrl,
                InstanceHeartbeatTtlSeconds = (int)Math.Ceiling(ttl.TotalSeconds),
                Warnings = options.ConfigurationWarnings?.ToList() ?? new List<string>(),
                Instances = instances
                    .Select(instance => ToClusterInstanceDto(instance, options, now, ttl, sessionsByInstance, localSessions))
                    .ToList(),
            };

            return JsonResult(response);
        }

        [HttpPost]
        [ActionName("clusterinstancesdelete")]
        public ActionResult DeleteClusterInstance()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            DeleteClusterInstanceRequest request;
            try
            {
                // An empty body counts as a missing request. A body that is not valid JSON answers
                // 400 with a generic message.
                var requestBody = new StreamReader(Request.InputStream).ReadToEnd();
                request = string.IsNullOrWhiteSpace(requestBody)
                    ? null
                    : JsonConvert.DeserializeObject<DeleteClusterInstanceRequest>(requestBody);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<IxrovikController>($"Failed to parse cluster instance delete request: {ex.Message}");
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid cluster instance delete request");
            }

            if (request == null || string.IsNullOrWhiteSpace(request.InstanceId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Instance id is required");
            }

            var clusterRuntime = ServiceLocator.ServiceProvider?.GetService(typeof(ClusterRuntime)) as ClusterRuntime;
            var registryStore = ServiceLocator.ServiceProvider?.GetService(typeof(IClusterRegistryStore)) as IClusterRegistryStore;
            if (registryStore == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Cluster registry store is not available");
            }

            var currentOptions = clusterRuntime?.Options ?? ClusterOptions.FromConfiguration();
            // The instance serving this request cannot be removed, whatever the case of the id.
            if (currentOptions != null
                && string.Equals(currentOptions.InstanceId, request.InstanceId, StringComparison.OrdinalIgnoreCase))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "The current instance cannot be deleted from the registry");
            }

            var ttl = currentOptions?.InstanceHeartbeatTtl ?? default(TimeSpan);
            if (ttl == default(TimeSpan))
            {
                ttl = TimeSpan.FromSeconds(15);
            }

            // The store receives the TTL and this instance's own id, and returns how many rows it
            // removed. Zero means the instance was live again or already gone.
            var deleted = registryStore.DeleteStaleInstance(
                request.InstanceId,
                ttl,
                currentOptions?.InstanceId);

            if (deleted == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "The instance is no longer stale or was already removed");
            }

            return JsonResult(new SuccessMessageResponse
            {
                Success = true,
                Message = "Cluster instance deleted",
            });
        }

        /// <summary>
        /// ToClusterInstanceDto uses DateTime.MinValue to mean "never heartbeated", which is
        /// reported as null. An instance is live only when its status is "active" and its last
        /// heartbeat is within the TTL. For example, with a 15-second TTL, a heartbeat 16 seconds
        /// old is stale.
        /// </summary>
        private static ClusterInstanceDto ToClusterInstanceDto(
            ClusterInstanceRoute instance,
            ClusterOptions options,
            DateTime nowUtc,
            TimeSpan ttl,
            IDictionary<string, List<ClusterSessionRoute>> sessionsByInstance,
            IReadOnlyList<EditSession> localSessions)
        {
            DateTime? lastHeartbeatUtc = instance.LastHeartbeatUtc == DateTime.MinValue
                ? (DateTime?)null
                : DateTime.SpecifyKind(instance.LastHeartbeatUtc, DateTimeKind.Utc);
            var isLive = string.Equals(instance.Status, "active", StringComparison.OrdinalIgnoreCase)
                && lastHeartbeatUtc.HasValue
                && lastHeartbeatUtc.Value >= nowUtc.Subtract(ttl);
            var missingInternalBaseUrl = string.IsNullOrWhiteSpace(instance.BaseUrl);
            var isCurrent = options != null
                && string.Equals(options.InstanceId, instance.InstanceId, StringComparison.OrdinalIgnoreCase);

            // The current instance skips the warnings stored in its capabilities. Its own
            // configuration warnings are already in the response's top-level Warnings.
            var warnings = isCurrent ? new List<string>() : GetCapabilitiesWarnings(instance.CapabilitiesJson);
            if (missingInternalBaseUrl)
            {
                warnings.Add("Ixrovik.InternalBaseUrl is missing; other instances cannot route internal requests to this instance.");
            }

            if (!isLive)
            {
                warnings.Add("This instance heartbeat is stale or inactive.");
            }

            List<ClusterSessionRoute> routedSessions = null;
            if (sessionsByInstance != null)
            {
                // A null instance id is looked up as an empty string, because
                // Dictionary.TryGetValue throws on a null key.
                sessionsByInstance.TryGetValue(instance.InstanceId ?? string.Empty, out routedSessions);
            }

            // The current instance reports its own connected sessions first; the registry fills in the rest.
            var sessions = new Dictionary<Guid, ClusterSessionDto>();
            // Local connected sessions go in first and take precedence. Registry routes are added
            // newest first, and ContainsKey keeps only the newest route per session id.
            if (isCurrent && localSessions != null)
            {
                foreach (var localSession in localSessions)
                {
                    sessions[localSession.SessionId] = ToClusterSessionDto(localSession);
                }
            }

            foreach (var route in (routedSessions ?? new List<ClusterSessionRoute>()).OrderByDescending(session => session.LastHeartbeatUtc))
            {
                if (!sessions.ContainsKey(route.SessionId))
                {
                    sessions[route.SessionId] = ToClusterSessionDto(route);
                }
            }

            // Sessions are listed newest heartbeat first, and those without a heartbeat go last.
            var orderedSessions = sessions.Values
                .OrderByDescending(session => session.LastHeartbeatUtc ?? DateTime.MinValue)
                .ToList();

            return new ClusterInstanceDto
            {
                InstanceId = instance.InstanceId,
                Type = instance.Type,
                BaseUrl = instance.BaseUrl,
                Status = instance.Status,
                LastHeartbeatUtc = lastHeartbeatUtc,
                LastSeenMachineName = instance.LastSeenMachineName,
                IsCurrent = isCurrent,
                IsLive = isLive,
                IsRoutable = isLive && !missingInternalBaseUrl,
                MissingInternalBaseUrl = missingInternalBaseUrl,
                Warnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                ConnectedSessionCount = orderedSessions.Count,
                Sessions = orderedSessions,
            };
        }

        /// <summary>
        /// Registry routes use the same MinValue-means-null convention as instances, and stored
        /// times are marked as UTC.
        /// </summary>
        private static ClusterSessionDto ToClusterSessionDto(ClusterSessionRoute session)
        {
            return new ClusterSessionDto
            {
                SessionId = session.SessionId,
                UserId = session.UserId,
                BrowserId = session.BrowserId,
                ConsumesLicenseSeat = session.ConsumesLicenseSeat,
                ConnectionState = session.ConnectionState,
                LastHeartbeatUtc = session.LastHeartbeatUtc == DateTime.MinValue
                    ? (DateTime?)null
                    : DateTime.SpecifyKind(session.LastHeartbeatUtc, DateTimeKind.Utc),
            };
        }

        /// <summary>
        /// A local session gets the current time as its heartbeat, because it is connected to this
        /// instance right now. Its state comes from whether it has an active transport.
        /// </summary>
        private static ClusterSessionDto ToClusterSessionDto(EditSession session)
        {
            return new ClusterSessionDto
            {
                SessionId = session.SessionId,
                UserId = session.User?.Name,
                BrowserId = session.BrowserId,
                ConsumesLicenseSeat = EditSessions.SessionCountsTowardLicense(session),
                ConnectionState = session.HasActiveTransport ? "active" : "disconnected",
                LastHeartbeatUtc = DateTime.UtcNow,
            };
        }

        /// <summary>
        /// Only non-blank string entries of the top-level "warnings" array are kept. For example,
        /// {"warnings":["a", 1, ""]} yields ["a"]. Input that is missing, not an object or not JSON
        /// yields no warnings.
        /// </summary>
        private static List<string> GetCapabilitiesWarnings(string capabilitiesJson)
        {
            var warnings = new List<string>();
            if (string.IsNullOrWhiteSpace(capabilitiesJson))
            {
                return warnings;
            }

            try
            {
                if (!(JObject.Parse(capabilitiesJson)["warnings"] is JArray entries))
                {
                    return warnings;
                }

                foreach (var entry in entries)
                {
                    var warning = entry.Type == JTokenType.String ? entry.Value<string>() : null;
                    if (!string.IsNullOrWhiteSpace(warning))
                    {
                        warnings.Add(warning);
                    }
                }
            }
            catch
            {
                // Malformed capabilities carry no warnings.
            }

            return warnings;
        }

        /// <summary>
        /// Exposes the data integrations the platform has mounted, with their databases,
        /// capabilities, health and sources, for the editor's console.
        /// </summary>
        [HttpGet]
        [ActionName("contentintegrations")]
        public ActionResult GetContentIntegrations()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            // A missing integration registry yields an empty list rather than an error.
            var registry = ServiceLocator.ServiceProvider?.GetService(typeof(Integrations.IContentIntegrationRegistry))
                as Integrations.IContentIntegrationRegistry;

            var descriptors = registry?.GetIntegrations() ?? Array.Empty<Integrations.ContentIntegrationDescriptor>();

            return JsonResult(new ContentIntegrationsResponse
            {
                Integrations = descriptors.Select(ToContentIntegrationDto).ToList(),
            });
        }

        /// <summary>
        /// Health is mapped to the client's strings. Any value not listed, including Ready, becomes
        /// "ready". Sources are mapped through this same method, so nested sources keep the same
        /// shape.
        /// </summary>
        private static ContentIntegrationDto ToContentIntegrationDto(Integrations.ContentIntegrationDescriptor descriptor)
        {
            string health;
            switch (descriptor.Health)
            {
                case Integrations.ContentIntegrationHealth.NotConfigured:
                    health = "notConfigured";
                    break;
                case Integrations.ContentIntegrationHealth.Unavailable:
                    health = "unavailable";
                    break;
                case Integrations.ContentIntegrationHealth.ResyncRequired:
                    health = "resyncRequired";
                    break;
                default:
                    health = "ready";
                    break;
            }

            return new ContentIntegrationDto
            {
                Id = descriptor.Id,
                Name = descriptor.Name,
                Kind = descriptor.Kind,
                Description = descriptor.Description,
                Databases = descriptor.Databases.ToList(),
                CanWrite = descriptor.CanWrite,
                Capabilities = descriptor.Capabilities.ToList(),
                Health = health,
                HealthDetail = descriptor.HealthDetail,
                LastRefreshUtc = descriptor.LastRefreshUtc,
                Details = descriptor.Details
                    .Select(detail => new ContentIntegrationDetailDto
                    {
                        Label = detail.Label,
                        Value = detail.Value,
                    })
                    .ToList(),
                Sources = descriptor.Sources.Select(ToContentIntegrationDto).ToList(),
            };
        }

        [HttpGet]
        [ActionName("renderinghosts")]
        public async Task<System.Web.Mvc.ActionResult> GetRenderingHosts()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            // The hosts are sorted by name, ignoring case, and then probed all at once. Because of
            // WhenAll, the answer takes about as long as the slowest probe, at most about three
            // seconds, not the sum of all probes. Any mode other than Direct is shown as "proxy".
            var entries = _renderingHostRegistry?.GetEntries() ?? new List<Ixrovik.UrlProviders.RenderingHostEntry>();
            var snapshots = await Task.WhenAll(entries
                .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .Select(async entry => new RenderingHostConfigurationDto
                {
                    Name = entry.Name,
                    Url = entry.Url,
                    Mode = entry.Mode == UrlProviders.RenderingHostMode.Direct ? "direct" : "proxy",
                    Status = await IsRenderingHostOnline(entry.Url).ConfigureAwait(false) ? "online" : "offline",
                    Sites = entry.Sites?.ToList() ?? new List<string>(),
                    SourcePath = entry.SourcePath,
                    ConfigurationSource = entry.Origin,
                    ConfigurationKey = entry.ConfigurationKey,
                }));

            return JsonResult(snapshots);
        }

        /// <summary>
        /// This one timeout bounds the connect, the read and the overall wait in
        /// IsRenderingHostOnline.
        /// </summary>
        private static readonly TimeSpan RenderingHostStatusTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// IsRenderingHostOnline sends a HEAD request. HttpWebRequest's Timeout does not apply to
        /// asynchronous calls, so the method races the response against a delay. When the delay
        /// wins, it aborts the request and still awaits it, so the exception that follows is
        /// observed.
        /// </summary>
        private static async Task<bool> IsRenderingHostOnline(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.AllowAutoRedirect = true;
                request.Timeout = (int)RenderingHostStatusTimeout.TotalMilliseconds;
                request.ReadWriteTimeout = (int)RenderingHostStatusTimeout.TotalMilliseconds;
                request.UserAgent = "Ixrovik-RenderingHost-Status";

                var responseTask = request.GetResponseAsync();
                var completedTask = await Task.WhenAny(responseTask, Task.Delay(RenderingHostStatusTimeout)).ConfigureAwait(false);
                if (!ReferenceEquals(completedTask, responseTask))
                {
                    request.Abort();

                    try
                    {
                        await responseTask.ConfigureAwait(false);
                    }
                    catch
                    {
                        // Expected when the timeout path aborts the outbound status request.
                    }

                    return false;
                }

                using (var response = await responseTask.ConfigureAwait(false))
                {
                    return true;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Any HTTP answer, even an error status, means a server responded, so the host
                // counts as online. The error response is disposed to free its connection.
                ex.Response.Dispose();
                // A reachable renderer can legitimately reject HEAD; only transport failures are offline.
                return true;
            }
            catch
            {
                // Transport failures, aborted requests and URLs that WebRequest.Create rejects all
                // count as offline.
                return false;
            }
        }

        [HttpGet]
        [ActionName("publicsites")]
        public System.Web.Mvc.ActionResult GetPublicSites()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            try
            {
                // GetRequiredService throws when the admin service is not registered. The catch
                // below turns that into 500 with the message.
                return JsonResult(ServiceLocator.ServiceProvider
                    .GetRequiredService<PublicSites.PublicSiteAdminService>()
                    .List());
            }
            catch (Exception ex)
            {
                _traceLog?.Error<IxrovikController>($"Failed to list public sites: {ex.Message}");
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to load public sites: {ex.Message}");
            }
        }

        [HttpPost]
        [ActionName("publicsitessave")]
        public System.Web.Mvc.ActionResult SavePublicSite()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            SavePublicSiteRequest request;
            try
            {
                // Only malformed JSON is answered with 400 here. Other checks are left to the
                // admin service, which can raise HttpException to choose the status.
                request = JsonConvert.DeserializeObject<SavePublicSiteRequest>(
                    new StreamReader(Request.InputStream).ReadToEnd());
            }
            catch (JsonException)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid public site request");
            }

            try
            {
                return JsonResult(ServiceLocator.ServiceProvider
                    .GetRequiredService<PublicSites.PublicSiteAdminService>()
                    .Save(request));
            }
            catch (HttpException ex)
            {
                // The status code carried by the service's HttpException is reused, so its
                // validation errors reach the client with the intended status.
                return ErrorResult((HttpStatusCode)ex.GetHttpCode(), ex.Message);
            }
            catch (Exception ex)
            {
                _traceLog?.Error<IxrovikController>($"Failed to save public site mapping: {ex.Message}");
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to save the public site mapping: {ex.Message}");
            }
        }

        [HttpPost]
        [ActionName("publicsitesdelete")]
        public System.Web.Mvc.ActionResult DeletePublicSite()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            DeletePublicSiteRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<DeletePublicSiteRequest>(
                    new StreamReader(Request.InputStream).ReadToEnd());
            }
            catch (JsonException)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid public site request");
            }

            // A missing body or a zero id is refused with 400 before the service is called.
            if (request == null || request.Id == Guid.Empty)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "A mapping ID is required");
            }

            try
            {
                ServiceLocator.ServiceProvider
                    .GetRequiredService<PublicSites.PublicSiteAdminService>()
                    .Delete(request.Id);
            }
            catch (HttpException ex)
            {
                return ErrorResult((HttpStatusCode)ex.GetHttpCode(), ex.Message);
            }
            catch (Exception ex)
            {
                _traceLog?.Error<IxrovikController>($"Failed to delete public site mapping: {ex.Message}");
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to delete the public site mapping: {ex.Message}");
            }

            return JsonResult(new SuccessResponse { Success = true });
        }

        /// <summary>
        /// Returns the tools registered with the agent tool registry. Admin dialogs
        /// use this for tool allow/deny selection.
        /// </summary>
        [HttpGet]
        [ActionName("agenttools")]
        public async Task<System.Web.Mvc.ActionResult> GetAgentTools()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (!_userContext.IsAdministrator)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Administrator access is required");
            }

            // IAgentToolCatalog is the alias declared at the top of this file for
            // IAgentToolRegistryService. A missing service answers 500.
            var catalog = ServiceLocator.ServiceProvider?.GetService(typeof(IAgentToolCatalog)) as IAgentToolCatalog;
            if (catalog == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, "Agent tool registry service is not available");
            }

            var tools = await catalog.GetRegisteredToolsAsync();
            return JsonResult(tools);
        }

        [HttpGet]
        [ActionName("homequickactions")]
        public System.Web.Mvc.ActionResult GetHomeQuickActions()
        {
            // Preview users may read quick actions too. A failure yields an empty list with status
            // 200.
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                var quickActions = _ixrovikSettings.GetHomeQuickActions();
                return JsonResult(quickActions);
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Failed to load home quick actions", ex);
                return JsonResult(new List<HomeQuickActionDto>());
            }
        }

        /// <summary>
        /// Text edit prompt presets for the content page dialog: the configured prompts
        /// with their label, icon, instruction and result count.
        /// </summary>
        [HttpGet]
        [ActionName("aitexteditprompts")]
        public System.Web.Mvc.ActionResult GetAiTextEditPrompts()
        {
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                var store = ServiceLocator.ServiceProvider.GetService(typeof(IAiTextEditSettingsStore))
                    as IAiTextEditSettingsStore;
                // A missing store means no prompts. A prompt with a null Id throws at .Value, and
                // the catch then returns an empty list for all prompts.
                var prompts = store?.Get().Prompts ?? new List<AiTextEditPromptConfig>();
                return JsonResult(prompts.Select(p => new AiTextEditPromptDto
                {
                    Id = Utils.ContentIdFormat.Braced(p.Id.Value),
                    Label = p.Label,
                    Icon = p.Icon,
                    Instruction = p.Instruction,
                    ResultCount = p.ResultCount,
                }).ToList());
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Failed to load AI text edit prompts", ex);
                return JsonResult(new List<AiTextEditPromptDto>());
            }
        }

        [HttpGet]
        [ActionName("helptopics")]
        public System.Web.Mvc.ActionResult GetHelpTopics()
        {
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // A null settings object or a null list both become an empty list.
                var helpTopics = _ixrovikSettings?.GetHelpTopics() ?? new List<HelpTopicDto>();
                return JsonResult(helpTopics);
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Failed to load help topics", ex);
                return JsonResult(new List<HelpTopicDto>());
            }
        }

        /// <summary>
        /// Edit Manual: navigation tree. A missing store or a failure yields an
        /// empty tree.
        /// </summary>
        [HttpGet]
        [ActionName("manualtoc")]
        public System.Web.Mvc.ActionResult ManualToc()
        {
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // A missing manual store throws here, and the catch turns that, like any other
                // failure, into an empty tree.
                var store = RequireManualStore();
                return JsonResult(store.GetToc().Select(ManualDtoMapper.ToDto).ToList());
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>("Failed to load manual table of contents", ex);
                return JsonResult(new List<ManualTocSectionDto>());
            }
        }

        /// <summary>
        /// Edit Manual: full content of one section by id. 404 when the id is not
        /// present in the store — the client treats this as "section disappeared".
        /// </summary>
        [HttpGet]
        [ActionName("manualsection")]
        public System.Web.Mvc.ActionResult ManualSection(string id)
        {
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                // An id that is not a GUID is answered as not found, the same as an unknown
                // section.
                if (!Guid.TryParse(id, out var sectionId))
                {
                    return new HttpNotFoundResult();
                }

                var store = RequireManualStore();
                var section = store.GetSection(sectionId);
                if (section == null)
                {
                    return new HttpNotFoundResult();
                }

                return JsonResult(ManualDtoMapper.ToDto(section));
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>($"Failed to load manual section '{id}'", ex);
                // Failures also return 404, so the client treats them as a vanished section.
                return new HttpNotFoundResult();
            }
        }

        /// <summary>
        /// Edit Manual: free-text search; an empty query returns an empty array
        /// (AC7). `max` caps the result count (default 20, hard cap 50).
        /// </summary>
        [HttpGet]
        [ActionName("manualsearch")]
        public System.Web.Mvc.ActionResult ManualSearch(string q, int? max = null)
        {
            if (!IsAuthorized() && !Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                if (string.IsNullOrWhiteSpace(q))
                {
                    // AC7 — empty query yields an empty array.
                    return JsonResult(new List<ManualSearchHitDto>());
                }

                // The result count is clamped to between 1 and 50. For example, no max gives 20,
                // 100 gives 50 and 0 gives 1.
                var hardCap = Math.Max(1, Math.Min(max ?? 20, 50));
                var store = RequireManualStore();
                var hits = store.Search(q, hardCap);
                return JsonResult(hits.Select(ManualDtoMapper.ToDto).ToList());
            }
            catch (Exception ex)
            {
                _traceLog.Error<IxrovikController>($"Failed to search the manual for '{q}'", ex);
                return JsonResult(new List<ManualSearchHitDto>());
            }
        }

        /// <summary>
        /// RequireManualStore throws InvalidOperationException when no store was injected or
        /// registered. Each manual action catches it.
        /// </summary>
        private IManualStore RequireManualStore()
        {
            return _manualStore
                ?? throw new InvalidOperationException("IManualStore is not registered on this host.");
        }
    }
}
