/*
 * Serves the editor's single-page front end and its JSON API inside Sitecore MVC. Shell and asset
 * requests are answered from built files under the module's application folder when they exist.
 * Otherwise they are relayed over HTTP or WebSocket to a dev server whose origin comes from the
 * IXROVIK_DEV_SERVER_URL environment variable. Session endpoints bind a browser to an entry in the
 * shared EditSessions registry and broadcast the participant list, while settings endpoints read
 * items below the master database root. License endpoints validate, store and relay calls to the
 * license server behind an administrator check and a process-wide rate limiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using System.Net.WebSockets;
using Ixrovik.Models;
using System.Web.WebSockets;
using System.Text.Json;
using System.Web;
using Ixrovik.Licensing;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Services;
using Ixrovik.UserFavorites;
using Sitecore.DependencyInjection;
using Newtonsoft.Json;
using Event = Ixrovik.Models.Event;

namespace Ixrovik
{
    /// <summary>
    /// Ixrovik backend controller.
    /// 
    /// Hosts the HTML bootstrap page plus all API endpoints that power the Next.js editor UI.
    /// Major responsibilities:
    /// - Serve the editor shell and static assets
    /// - Expose session, user, and settings metadata
    /// - Proxy license and asset requests to external services
    /// 
    /// Route naming convention
    /// For read-only Ixrovik API routes served by this controller, prefer kebab-case route names
    /// (for example: license-status).
    /// Keep endpoints that primarily represent an action/command (for example: SavePreferences,
    /// Reconnect) on PascalCase names for clarity.
    /// </summary>
    // Disable session state to enable concurrent requests from the same user
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class IxrovikController : BaseController
    {
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Static, so one limiter serves every controller instance (MVC creates a controller per
        /// request), with at most 20 requests per 5-minute window for each key. The key is built in
        /// EnsureLicenseAdminAndThrottle from the user name and the connection address.
        /// </summary>
        private static readonly RequestRateLimiter LicenseProxyRateLimiter = new(
            maxRequests: 20,
            window: TimeSpan.FromMinutes(5));

        /// <summary>
        /// MemoryCache.Default is process-wide and may be shared with other code, which is why icon
        /// keys carry the BrowseHistoryIconCacheKeyPrefix below.
        /// </summary>
        private static readonly System.Runtime.Caching.MemoryCache Cache = System.Runtime.Caching.MemoryCache.Default;
        /// <summary>
        /// Used as an absolute expiration, so an icon is re-read at most 5 minutes after it was
        /// cached, however often it is requested in between.
        /// </summary>
        private static readonly TimeSpan BrowseHistoryIconCacheDuration = TimeSpan.FromMinutes(5);
        private const string BrowseHistoryIconCacheKeyPrefix = "Ixrovik.BrowseHistoryIcon:";
        /// <summary>
        /// Lazy defers the master-database template scan in BuildEditorSettingsCacheTemplateIds
        /// until the first settings request. The value factory ignores its key argument, and this
        /// file only ever asks for "default", so there is one snapshot per process.
        /// </summary>
        private static readonly Lazy<Utils.SimpleItemCache<string, IxrovikSettingsDto>> EditorSettingsCache =
            new(() => new Utils.SimpleItemCache<string, IxrovikSettingsDto>(
                "Ixrovik.EditorSettings",
                BuildEditorSettingsCacheTemplateIds(),
                allowVersionedCacheClearing: false,
                valueFactory: _ => BuildEditorSettingsSnapshot()));

        private readonly IxrovikSettings _ixrovikSettings;
        private readonly EditSessions _sessions;
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        private readonly UserPreferencesStore _userPreferencesStore;
        private readonly UserFavoritesService _userFavoritesService;
        private readonly EditOperationSqlStore _editOperationSqlStore;
        private readonly IDatabaseMigrationService _migrationService;
        private readonly LicenseService _licenseService;

        /// <summary>
        /// Initializes shared services used by all actions on the edit controller endpoint.
        /// All dependencies are resolved by Sitecore DI and injected at construction time.
        /// </summary>
        /// <param name="traceLog">Application trace logger.</param>
        /// <param name="ixrovikSettings">Access to Ixrovik settings values.</param>
        /// <param name="sessions">In-memory registry of active editor sessions.</param>
        /// <param name="userBrowseHistoryStore">Persistence store for user browse history.</param>
        /// <param name="userPreferencesStore">Persistence store for user UI preferences.</param>
        /// <param name="userFavoritesService">Favorites lookup service.</param>
        /// <param name="editOperationSqlStore">Store used to recover operation snapshots after a restart.</param>
        /// <param name="migrationService">Serializes one-time maintenance task executions.</param>
        /// <param name="licenseService">Central license verification service.</param>
        public IxrovikController(
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            EditSessions sessions,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserPreferencesStore userPreferencesStore,
            UserFavoritesService userFavoritesService,
            EditOperationSqlStore editOperationSqlStore,
            IDatabaseMigrationService migrationService,
            LicenseService licenseService)
        {
            _traceLog = traceLog;
            _ixrovikSettings = ixrovikSettings;
            _sessions = sessions;
            _userBrowseHistoryStore = userBrowseHistoryStore;
            _userPreferencesStore = userPreferencesStore;
            _userFavoritesService = userFavoritesService;
            _editOperationSqlStore = editOperationSqlStore;
            // Only this dependency has a fallback: if DI passes null, the service locator is asked
            // instead, and the field can still end up null if nothing is registered.
            _migrationService = migrationService ?? ServiceLocator.ServiceProvider.GetService(typeof(IDatabaseMigrationService)) as IDatabaseMigrationService;
            _licenseService = licenseService;
        }

        /// <summary>Renders the editor bootstrap page.</summary>
        public async Task<ActionResult> Index()
        {
            // Production enforced build: OS path exists with index.html → load from disk
            string staticFilesPath = HttpContext.Server.MapPath("~/sitecore modules/ixrovik/application");
            // Production mode is detected purely by the presence of the built index.html on disk.
            string indexHtmlPath = System.IO.Path.Combine(staticFilesPath, "index.html");

            // The folder and the file must both exist; Ixrovik("") maps the empty path to
            // index.html and applies its own authorization check.
            if (System.IO.Directory.Exists(staticFilesPath) && System.IO.File.Exists(indexHtmlPath))
            {
                return await Ixrovik(string.Empty);
            }

            // Dev mode → serve index.html with absolute dev server URLs injected
            string host = GetEditorHost();
            return await ProxyHtmlWithDevServerUrls(host + "/?" + HttpContext.Request.QueryString?.ToString(), host);
        }

        /// <summary>
        /// Fetches the dev server's HTML page and rewrites its root-relative "/@" asset references
        /// to absolute dev-server URLs, so the browser loads those chunks from the dev server
        /// instead of from the Sitecore host.
        /// </summary>
        private async Task<ActionResult> ProxyHtmlWithDevServerUrls(string targetUrl, string devServerOrigin)
        {
            // Both Sitecore-authorized users and logged-in preview users may load the page; anyone
            // else is sent to the shell site's login page.
            if(!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
            {
                return Redirect(Sitecore.Sites.SiteContextFactory.GetSiteContext("shell").LoginPage);
            }

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
                request.Method = "GET";

                // HttpWebRequest throws WebException both for connection failures and for
                // non-success HTTP statuses, so both end in the 502 result below.
                HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                using (var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    string html = await reader.ReadToEndAsync().ConfigureAwait(false);

                    // Inject absolute dev server URLs for Next.js asset chunks
                    html = html.Replace("\"/@", "\"" + devServerOrigin + "/@");
                    html = html.Replace("'/@", "'" + devServerOrigin + "/@");

                    Response.ContentType = "text/html; charset=utf-8";
                    return Content(html, "text/html", System.Text.Encoding.UTF8);
                }
            }
            catch (WebException ex)
            {
                _traceLog.Error($"Failed to proxy HTML from {targetUrl}", ex);
                // A 502 tells the browser the upstream dev server, not this host, failed.
                return new HttpStatusCodeResult(HttpStatusCode.BadGateway, "Dev server not available");
            }
        }

        /// <summary>
        /// Resolves the dev-server origin used by every dev-mode proxy path in this controller.
        /// </summary>
        private string GetEditorHost()
        {
            string devServerUrl = Environment.GetEnvironmentVariable("IXROVIK_DEV_SERVER_URL");
            return string.IsNullOrWhiteSpace(devServerUrl) ? "http://localhost:8182" : devServerUrl.TrimEnd('/');
        }

        /// <summary>Proxies a dynamically-configured external service route based on settings.</summary>
        public async Task<ActionResult> ConfigurableProxy(string name, string pathInfo)
        {
            // Proxy routes are read from settings below the master root on every call; there is no
            // caching here.
            var masterDb = Database.GetDatabase("master");
            Item rootItem = masterDb.GetRootItem();
            var proxyRoutes = _ixrovikSettings.GetProxyRoutes(rootItem);
            // An unknown name and a route with an empty host both produce 404.
            if (!proxyRoutes.TryGetValue(name, out var host) || string.IsNullOrEmpty(host))
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound, $"Proxy route '{name}' not configured");
            }

            // Leading slashes and backslashes are trimmed so the path joins with exactly one
            // separator.
            string normalizedPath = string.IsNullOrEmpty(pathInfo) ? string.Empty : pathInfo.TrimStart('/', '\\');
            string targetUrl = host.TrimEnd('/');
            string fullPath = $"ixrovik/proxy/{name}";
            if (!string.IsNullOrEmpty(normalizedPath)) fullPath += $"/{normalizedPath}";

            // The route name is kept in the upstream path. Example: name "search", pathInfo
            // "/v1/query" gives host + "/ixrovik/proxy/search/v1/query", plus "?query" when the
            // request has one.
            targetUrl += $"/{fullPath}";
            string queryString = HttpContext.Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(queryString)) targetUrl += $"?{queryString}";

            // WebSocket upgrades skip Proxy, so they need their own authorization check below.
            if (HttpContext.IsWebSocketRequest)
            {
                if(!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

                // A plain text replace swaps the scheme: http becomes ws and https becomes wss,
                // keeping host, path and query.
                string wsTargetUrl = targetUrl.Replace("http://", "ws://")
                    .Replace("https://", "wss://");

                // Process WebSocket requests directly
                HttpContext.AcceptWebSocketRequest(async (context) =>
                {
                    // Relay all messages from/to the target WebSocket host
                    await HandleWebSocketProxy(context, wsTargetUrl);
                });
                // ASP.NET runs the accepted delegate after this handler finishes; returning 101
                // completes the upgrade handshake.
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            // Plain HTTP requests go through Proxy, which performs the authorization check itself.
            return await Proxy(targetUrl);
        }

        /// <summary>
        /// Generic HTTP relay: copies the method, most headers and a filtered cookie set to
        /// targetUrl, then streams the upstream body and status back to the caller.
        /// </summary>
        private async Task<ActionResult> Proxy(string targetUrl)
        {
            bool isAuthorized = IsAuthorized();
            bool isPreviewUserLoggedIn = global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn();
            // The request goes ahead if the user is Sitecore-authorized, or failing that if a
            // preview user is logged in; otherwise it redirects to the shell login page.
            if (!isAuthorized)
            {
                if (!isPreviewUserLoggedIn)
                {
                    _traceLog.Info("Unauthorized, redirect to login");
                    return Redirect(Sitecore.Sites.SiteContextFactory.GetSiteContext("shell").LoginPage);
                }
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
            request.Method = Request.HttpMethod;

            // These names are either hop-by-hop headers or ones HttpWebRequest controls through
            // dedicated properties, and Headers.Add throws ArgumentException for such restricted
            // names. Accept is set through its property below, Cookie is rebuilt from a filtered
            // list, and Origin is dropped.
            var headersToSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Connection", "Content-Length", "Content-Encoding", "Transfer-Encoding", "Host",
                "Expect", "Upgrade", "Keep-Alive", "TE", "User-Agent", "Accept", "Referer",
                "Accept-Encoding", "Cookie", "Origin"
            };

            foreach (var key in Request.Headers.AllKeys)
            {
                // Comparison is case-insensitive because the set was built with OrdinalIgnoreCase.
                if (headersToSkip.Contains(key)) continue;
                var values = Request.Headers.GetValues(key);
                if (values != null)
                {
                    // Repeated values of one header are folded into a single comma-separated
                    // value.
                    request.Headers.Add(key, string.Join(",", values));
                }
            }

            // Forward Accept header explicitly — type 'text/event-stream'
            var acceptHeader = Request.Headers["Accept"];
            // Setting Accept through its property lets values such as text/event-stream reach the
            // upstream server, since Headers.Add rejects that name.
            if (!string.IsNullOrWhiteSpace(acceptHeader))
            {
                request.Accept = acceptHeader;
            }

            // The Cookie header is rebuilt rather than copied so that authentication and platform
            // cookies can be left out one by one.
            if (Request.Cookies.Count > 0)
            {
                var cookieValues = new List<string>();
                foreach (var key in Request.Cookies.AllKeys)
                {
                    if (IsSensitiveCookie(key))
                    {
                        continue;
                    }

                    var cookie = Request.Cookies.Get(key);
                    if (cookie == null)
                    {
                        continue;
                    }

                    // A CR, LF or NUL inside a name or value would break the single Cookie header
                    // line, so such cookies are skipped.
                    if (ContainsControlChars(cookie.Name) || ContainsControlChars(cookie.Value))
                    {
                        continue;
                    }

                    // Only name=value is forwarded; path, domain and expiry attributes are never
                    // sent in request cookies.
                    cookieValues.Add($"{cookie.Name}={cookie.Value}");
                }

                if (cookieValues.Count > 0)
                {
                    request.Headers.Add("Cookie", string.Join("; ", cookieValues));
                }
            }

            // The expiring cookie is added to this response before the upstream call, so it is
            // sent even if the call later throws.
            RemovePreviewCookie();

            // Error statuses raise WebException, which is not caught here and propagates to the
            // calling action.
            HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);

            // Copy response headers (including Content-Disposition, Content-Type, etc.)
            Response.ContentType = response.ContentType;

            // Stream the response content rather than reading it all into memory
            var responseStream = response.GetResponseStream();
            if (responseStream != null)
            {
                // The body is streamed into the response as it arrives instead of being buffered,
                // which keeps server-sent event streams flowing.
                await responseStream.CopyToAsync(Response.OutputStream).ConfigureAwait(false);
            }

            // Only the upstream status is returned. The content type was copied earlier, but no
            // other upstream headers are.
            return new HttpStatusCodeResult(response.StatusCode);
        }

        /// <summary>
        /// Each entry is matched as a case-insensitive prefix of the cookie name. For example,
        /// "sc_" also matches "SC_ANALYTICS_GLOBAL_COOKIE", and "__Host-" matches any host-prefixed
        /// cookie.
        /// </summary>
        private static readonly string[] SensitiveCookiePrefixes =
        [
            "ASP.NET_SessionId",
            ".ASPXAUTH",
            ".ASPXANONYMOUS",
            ".ASPXFORMSAUTH",
            ".AspNet.",
            ".AspNetCore.",
            "AspNet.",
            "AspNetCore.",
            "__RequestVerificationToken",
            "__Secure-",
            "__Host-",
            "sc_",
            "sitecore_",
            "SC_ANALYTICS_",
            "shell#",
            "website#",
            "sxa-toolbox",
            "_phx"
        ];

        /// <summary>
        /// Returns true for names that must not be forwarded: null, empty or blank names, names
        /// containing a space, and names starting with any SensitiveCookiePrefixes entry. Example:
        /// "shell#lang" is dropped and "theme" is kept.
        /// </summary>
        private static bool IsSensitiveCookie(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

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

            return false;
        }

        /// <summary>
        /// Returns false for null or empty input and true as soon as a CR, LF or NUL character is
        /// found.
        /// </summary>
        private static bool ContainsControlChars(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '\r' || c == '\n' || c == '\0')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Browsers delete a cookie when they get one with the same name and a past expiry. The
        /// expired cookie is only sent when the request actually carried it.
        /// </summary>
        private void RemovePreviewCookie()
        {
            // Remove the preview cookie (this will make the editor only available for Sitecore authenticated users)
            if (Request.Cookies[".AspNet.Cookies.Preview"] != null)
            {
                var cookie = new HttpCookie(".AspNet.Cookies.Preview", "")
                {
                    Expires = DateTime.UtcNow.AddDays(-1)
                };
                Response.Cookies.Add(cookie);
            }
        }

        /// <summary>
        /// Proxies Next.js webpack HMR WebSocket connections to the dev server.
        /// </summary>
        public ActionResult NextJsHmrProxy()
        {
            // Only WebSocket upgrades are relayed; a plain HTTP request to this action gets 400.
            if (HttpContext.IsWebSocketRequest)
            {
                if (!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

                string devServerUrl = GetEditorHost();
                string wsTarget = devServerUrl.Replace("http://", "ws://").Replace("https://", "wss://");
                string targetUrl = $"{wsTarget}/_next/webpack-hmr?{HttpContext.Request.QueryString}";

                HttpContext.AcceptWebSocketRequest(async (context) =>
                {
                    await HandleWebSocketProxy(context, targetUrl);
                });
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            return new HttpStatusCodeResult(400);
        }

        // Helper method to relay messages between two WebSocket connections
        private async Task RelayWebSocketMessages(WebSocket source, WebSocket destination, CancellationToken cancellationToken, string direction)
        {
            // 4KB relay buffer
            var buffer = new byte[4096];

            try
            {
                // The loop stops when either socket leaves the Open state or the shared token is
                // cancelled by HandleWebSocketProxy.
                while (source.State == WebSocketState.Open &&
                       destination.State == WebSocketState.Open &&
                       !cancellationToken.IsCancellationRequested)
                {
                    // One receive can return part of a message; the frame is forwarded at once
                    // with the same type and EndOfMessage flag, so messages larger than 4096 bytes
                    // arrive as several fragments.
                    var receiveResult = await source.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                    // A close frame is passed on to the other side with the same status, or
                    // NormalClosure when none was given, and the relay then ends.
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        if (destination.State == WebSocketState.Open)
                        {
                            await destination.CloseAsync(
                                receiveResult.CloseStatus.GetValueOrDefault(WebSocketCloseStatus.NormalClosure),
                                receiveResult.CloseStatusDescription,
                                cancellationToken);
                        }
                        break;
                    }

                    await destination.SendAsync(
                        new ArraySegment<byte>(buffer, 0, receiveResult.Count),
                        receiveResult.MessageType,
                        receiveResult.EndOfMessage,
                        cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation - connection was closed by one party
            }
            catch (WebSocketException wsEx)
            {
                // Socket errors usually mean one side dropped the connection, so they are logged
                // at Debug rather than Error.
                _traceLog.Debug($"WebSocket connection closed ({direction}): {wsEx.Message}");
            }
            catch (Exception ex)
            {
                _traceLog.Error($"Error relaying WebSocket messages ({direction})", ex);
            }
        }

        /// <summary>
        /// Connects to the upstream WebSocket and runs two relays, one per direction. Whichever
        /// relay ends first triggers cancellation of the other, and the upstream socket is always
        /// disposed at the end.
        /// </summary>
        private async Task HandleWebSocketProxy(AspNetWebSocketContext context, string targetUrl)
        {
            WebSocket clientSocket = context.WebSocket;
            ClientWebSocket serverSocket = null;

            try
            {
                // Set up the connection to the target
                serverSocket = new ClientWebSocket();

                // Connect to the target WebSocket server
                await serverSocket.ConnectAsync(new Uri(targetUrl), CancellationToken.None);
                _traceLog.Debug($"Connected to WebSocket: {targetUrl}");

                // Create a cancellation token for coordinated shutdown
                using (var cts = new CancellationTokenSource())
                {
                    // Create tasks for bidirectional communication
                    var clientToServerTask = RelayWebSocketMessages(clientSocket, serverSocket, cts.Token, "client->server");
                    // Both relays start before anything is awaited, so traffic flows in both
                    // directions at the same time.
                    var serverToClientTask = RelayWebSocketMessages(serverSocket, clientSocket, cts.Token, "server->client");

                    // Wait for either connection to close or fail
                    await Task.WhenAny(clientToServerTask, serverToClientTask);

                    // Cancel the other task when one finishes
                    cts.Cancel();

                    // Wait for both tasks to complete (with cancellation)
                    await Task.WhenAll(clientToServerTask, serverToClientTask).ConfigureAwait(false);
                }

                // Reached only after both relays have finished.
                _traceLog.Debug("WebSocket proxy connection closed");
            }
            catch (WebSocketException wsEx)
            {
                // Expected closure scenarios - log at Debug level
                _traceLog.Debug($"WebSocket proxy connection failed or closed: {wsEx.Message}");
            }
            catch (WebException webEx)
            {
                // Below ignored, we get this when connection is closed from other side (target side)
                _traceLog.Debug($"WebSocket proxy connection error: {webEx.Message}");
            }
            catch (Exception ex)
            {
                _traceLog.Error("Unexpected error in WebSocket proxy", ex);
            }
            finally
            {
                // Ensure server socket is closed
                if (serverSocket != null && serverSocket.State == WebSocketState.Open)
                {
                    try
                    {
                        await serverSocket.CloseAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Proxy closing",
                            CancellationToken.None);
                    }
                    catch { }
                }
                // Disposal runs on every path, including failed connects, which frees the client
                // socket's resources.
                serverSocket?.Dispose();
            }
        }

        public async Task<ActionResult> AssetsProxy(string pathInfo)
        {
            // Route /ixrovik/@... and /ixrovik/@vite/... to the dev server root
            string host = GetEditorHost();
            string targetUrl = host.EndsWith("/")
                ? host + pathInfo
                : host + "/" + pathInfo;

            string queryString = HttpContext.Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(queryString)) targetUrl += $"?{queryString}";

            if (HttpContext.IsWebSocketRequest)
            {
                if (!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

                string wsTargetUrl = targetUrl.Replace("http://", "ws://")
                    .Replace("https://", "wss://");

                HttpContext.AcceptWebSocketRequest(async (context) =>
                {
                    await HandleWebSocketProxy(context, wsTargetUrl);
                });
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            return await Proxy(targetUrl);
        }

        public async Task<ActionResult> AppsProxy(string pathInfo)
        {
            // Route /ixrovik/apps/... to the /apps/ path on dev server
            string host = GetEditorHost();
            // An empty pathInfo maps to "apps", otherwise "apps/" + pathInfo. Example: "foo/bar"
            // becomes host + "/apps/foo/bar".
            string appsPath = string.IsNullOrEmpty(pathInfo) ? "apps" : "apps/" + pathInfo;
            string targetUrl = host.EndsWith("/")
                ? host + appsPath
                : host + "/" + appsPath;

            string queryString = HttpContext.Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(queryString)) targetUrl += $"?{queryString}";

            if (HttpContext.IsWebSocketRequest)
            {
                if (!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

                string wsTargetUrl = targetUrl.Replace("http://", "ws://")
                    .Replace("https://", "wss://");

                HttpContext.AcceptWebSocketRequest(async (context) =>
                {
                    await HandleWebSocketProxy(context, wsTargetUrl);
                });
                return new HttpStatusCodeResult(HttpStatusCode.SwitchingProtocols);
            }

            return await Proxy(targetUrl);
        }

        /// <summary>
        /// Serves a static Next.js file from the built output, with SPA fallback to index.html.
        /// If the file does not exist on disk, falls back to proxying to the dev server.
        /// </summary>
        public async Task<ActionResult> Ixrovik(string pathInfo)
        {
            // Same authorization rule as Proxy: Sitecore-authorized or a logged-in preview user,
            // otherwise redirect to the shell login page.
            bool isAuthorized = IsAuthorized();
            bool isPreviewUserLoggedIn = global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn();
            if (!isAuthorized)
            {
                if (!isPreviewUserLoggedIn)
                {
                    return Redirect(Sitecore.Sites.SiteContextFactory.GetSiteContext("shell").LoginPage);
                }
            }

            // Resolve the base directory once — throws if path is malformed
            string basePath = System.IO.Path.GetFullPath(
                HttpContext.Server.MapPath("~/sitecore modules/ixrovik/application"));

            // If the built static output isn't present, fall back to dev server proxy for compatibility
            if (string.IsNullOrEmpty(basePath) || !System.IO.Directory.Exists(basePath))
            {
                string host = GetEditorHost();
                string remainingPath = (pathInfo ?? string.Empty).TrimStart('/', '\\');
                string targetUrl = host.EndsWith("/")
                    ? host + remainingPath
                    : string.IsNullOrEmpty(remainingPath) ? host : host + "/" + remainingPath;

                // "?" is always appended, even when the query is empty.
                return await Proxy(targetUrl + "?" + HttpContext.Request.QueryString?.ToString());
            }

            // Ensure basePath ends with separator exactly once before the StartsWith traversal check
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                basePath = basePath + System.IO.Path.DirectorySeparatorChar;

            // Leading slashes are trimmed because Path.Combine returns the second argument
            // unchanged when it is rooted, which would discard basePath.
            string requestedRelativePath = string.IsNullOrEmpty(pathInfo) ? "index.html" : pathInfo.TrimStart('/', '\\');

            // Build and validate the resolved path before any concrete use — CodeQL treats
            // the StartsWith guard as the taint sanitizer so it must happen before File()
            string resolvedFullPath = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(basePath, requestedRelativePath));

            // GetFullPath has already collapsed ".." segments. Example: "../../web.config"
            // resolves above basePath and gets 403. The case-insensitive comparison fits Windows
            // file paths.
            if (!resolvedFullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            // If the requested file doesn't exist, serve the index.html fallback for SPA routes.
            if (!System.IO.File.Exists(resolvedFullPath))
            {
                // Client-side routes such as "items/edit" have no file on disk, so they get
                // index.html and the front-end router handles the path.
                resolvedFullPath = System.IO.Path.Combine(basePath, "index.html");

                if (!System.IO.File.Exists(resolvedFullPath))
                {
                    // Fall back to the dev server proxy if there's no built index
                    string host = GetEditorHost();
                    string remainingPath = (pathInfo ?? string.Empty).TrimStart('/', '\\');
                    string targetUrl = host.EndsWith("/")
                        ? host + remainingPath
                        : string.IsNullOrEmpty(remainingPath) ? host : host + "/" + remainingPath;
                    return await Proxy(targetUrl + "?" + HttpContext.Request.QueryString?.ToString());
                }
            }

            // The MIME type comes from the file extension, so index.html fallbacks are served as
            // text/html.
            string contentType = System.Web.MimeMapping.GetMimeMapping(resolvedFullPath);
            return File(resolvedFullPath, contentType);
        }

        /// <summary>
        /// Serves files under /ixrovik/_next/* by delegating to the main handler with a _next-prefixed path.
        /// </summary>
        public async Task<ActionResult> IxrovikNext(string pathInfo)
        {
            // Construct a path relative to the static folder: "_next/{pathInfo}"
            string fullPath = string.Concat("_next/", (pathInfo ?? string.Empty).TrimStart('/', '\\'));

            // Reuse the main handler so the SPA fallback and static-file logic are applied consistently
            return await Ixrovik(fullPath);
        }

        /// <summary>Returns the current user info along with available workspace settings for the UI.</summary>
        [System.Web.Http.HttpGet, System.Web.Http.HttpPost]
        public async Task<ActionResult> UserInfo()
        {
            // Preview users are accepted here; for them GetUser may return a user whose per-user
            // sections are then filled as shown below.
            if (!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

            // Workspace settings are returned whether or not a user is resolved.
            var workspaceSettings = _ixrovikSettings.GetWorkspaceSettings();
            var user = _sessions.GetUser();

            // Get user's browse history
            var browseHistory = new List<UserBrowseHistoryEntry>();
            if (user != null)
            {
                try
                {
                    // Up to the 20 entries the store returns for this user name. A store failure
                    // is logged and leaves an empty list, so the rest of the response is still
                    // built.
                    browseHistory = _userBrowseHistoryStore.GetUserBrowseHistory(user.Name, 20).ToList();
                }
                catch (Exception ex)
                {
                    _traceLog.Error("Error getting browse history", ex);
                    browseHistory = new List<UserBrowseHistoryEntry>();
                }
            }

            // Get item icons for browse history
            var masterDb = Database.GetDatabase("master");
            // Security is disabled only for the icon lookups, so an entry's icon resolves even
            // when the current user cannot read that item.
            using (new Sitecore.SecurityModel.SecurityDisabler())
            {
                foreach (var historyEntry in browseHistory)
                {
                    // Each entry has its own try, so one bad id or language leaves only that entry
                    // without an icon.
                    try
                    {
                        historyEntry.Icon = GetBrowseHistoryIcon(
                            masterDb,
                            historyEntry.ItemId.ToString(),
                            historyEntry.ItemLanguage);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error($"Error getting icon for item {historyEntry.ItemId}", ex);
                    }
                }
            }

            // Get user's preferences
            object preferences = new EmptyPreferencesDto();
            if (user != null)
            {
                try
                {
                    var preferencesJson = _userPreferencesStore.GetUserPreferences(user.Name);
                    // Preferences are stored as raw JSON text. Untyped deserialization yields a
                    // JSON token object, which is serialized back unchanged, and a null result
                    // falls back to EmptyPreferencesDto.
                    preferences = Newtonsoft.Json.JsonConvert.DeserializeObject(preferencesJson) ?? new EmptyPreferencesDto();
                }
                catch (Exception ex)
                {
                    _traceLog.Error("Error getting user preferences", ex);
                    preferences = new EmptyPreferencesDto();
                }
            }

            // Get user's favorites
            var favorites = new List<UserFavoriteResponse>();
            if (user != null)
            {
                try
                {
                    // Favorites failures are handled like the other per-user sections: logged, and
                    // an empty list is returned in their place.
                    favorites = await _userFavoritesService.GetUserFavoritesAsync(user.Name);
                }
                catch (Exception ex)
                {
                    _traceLog.Error("Error getting user favorites", ex);
                    favorites = new List<UserFavoriteResponse>();
                }
            }

            // When no user is resolved, User is null and the three per-user collections stay
            // empty.
            var userInfo = new UserData()
            {
                User = user,
                Workspaces = workspaceSettings,
                BrowseHistory = browseHistory.ToList(),
                Preferences = preferences,
                Favorites = favorites
            };
            var result = JsonResult(userInfo);
            return result;
        }

        /// <summary>
        /// Saves user UI preferences from the raw JSON request body.
        /// </summary>
        [System.Web.Http.HttpPost]
        public ActionResult SavePreferences()
        {
            // Unlike the read endpoints, saving needs Sitecore authorization; preview users alone
            // are rejected.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                // EnsureValidLicense signals failure by throwing UnauthorizedAccessException,
                // which becomes 403.
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            var user = _sessions.GetUser();
            if (user == null) return new HttpUnauthorizedResult();

            // The body is stored verbatim. It is not parsed as JSON here, and only blank bodies
            // are rejected.
            string json = new System.IO.StreamReader(Request.InputStream).ReadToEnd();

            if (string.IsNullOrWhiteSpace(json))
                return ErrorResult(HttpStatusCode.BadRequest, "Preferences cannot be empty");

            try
            {
                _userPreferencesStore.SaveUserPreferences(user.Name, json);
                return JsonResult(new SuccessMessageResponse { Success = true, Message = "Preferences saved successfully" });
            }
            catch (Exception ex)
            {
                // The exception message is included in the 500 response body.
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to save preferences: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies each field into a new DTO so the cached snapshot is never handed to the
        /// serializer or the caller directly. A null input gives an empty DTO.
        /// </summary>
        private static IxrovikSettingsDto CloneEditorSettings(IxrovikSettingsDto settings)
        {
            if (settings == null)
            {
                return new IxrovikSettingsDto();
            }

            return new IxrovikSettingsDto
            {
                ItemNameValidation = settings.ItemNameValidation,
                InvalidItemNameChars = settings.InvalidItemNameChars,
                MaxItemNameLength = settings.MaxItemNameLength,
                DefaultComponentsFolderName = settings.DefaultComponentsFolderName,
                Currency = settings.Currency,
                EnvironmentLabel = settings.EnvironmentLabel,
                EnvironmentColor = settings.EnvironmentColor,
                AiTextEditProfileId = settings.AiTextEditProfileId,
                ShowMinimap = settings.ShowMinimap
            };
        }

        /// <summary>
        /// The route name is "settings" rather than the method name.
        /// </summary>
        [System.Web.Mvc.ActionName("settings")]
        public ActionResult GetSettings()
        {
            if(!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

            try
            {
                // Every request reads the single "default" entry of the lazily created cache.
                return JsonResult(CloneEditorSettings(EditorSettingsCache.Value.GetValue("default")));
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load editor settings", ex, this);
                // Failures still return 200 with an empty settings object, so the UI works with
                // defaults instead of an error.
                return JsonResult(new IxrovikSettingsDto());
            }
        }

        /// <summary>
        /// This and the following content endpoints read settings items below the master root per
        /// request. On failure each returns 200 with an empty list, so the UI shows nothing instead
        /// of failing.
        /// </summary>
        [System.Web.Http.HttpGet, System.Web.Mvc.ActionName("sampleprompts")]
        public ActionResult GetSamplePrompts()
        {
            try
            {
                var masterDb = Database.GetDatabase("master");
                var rootItem = masterDb.GetRootItem();
                var samplePrompts = _ixrovikSettings.GetSamplePrompts(rootItem);

                return JsonResult(samplePrompts);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load sample prompts", ex, this);
                return JsonResult(new List<SamplePromptDto>());
            }
        }

        [System.Web.Http.HttpGet, System.Web.Mvc.ActionName("homequickactions")]
        public ActionResult GetHomeQuickActions()
        {
            try
            {
                var masterDb = Database.GetDatabase("master");
                var rootItem = masterDb.GetRootItem();
                var quickActions = _ixrovikSettings.GetHomeQuickActions(rootItem);

                return JsonResult(quickActions);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load home quick actions", ex, this);
                return JsonResult(new List<HomeQuickActionDto>());
            }
        }

        [System.Web.Http.HttpGet, System.Web.Mvc.ActionName("aitexteditprompts")]
        public ActionResult GetAiTextEditPrompts()
        {
            try
            {
                var masterDb = Database.GetDatabase("master");
                var rootItem = masterDb.GetRootItem();
                var prompts = _ixrovikSettings.GetAiTextEditPrompts(rootItem);
                return JsonResult(prompts);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load AI text edit prompts", ex, this);
                return JsonResult(new List<AiTextEditPromptDto>());
            }
        }

        [System.Web.Http.HttpGet, System.Web.Mvc.ActionName("helptopics")]
        public ActionResult GetHelpTopics()
        {
            try
            {
                var masterDb = Database.GetDatabase("master");
                var rootItem = masterDb.GetRootItem();
                var topics = _ixrovikSettings.GetHelpTopics(rootItem);
                return JsonResult(topics);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load help topics", ex, this);
                return JsonResult(new List<HelpTopicDto>());
            }
        }

        [System.Web.Http.HttpGet, System.Web.Mvc.ActionName("manualtoc")]
        public ActionResult ManualToc()
        {
            try
            {
                var masterDb = Database.GetDatabase("master");
                var rootItem = masterDb.GetRootItem();
                var toc = _ixrovikSettings.GetManualTableOfContents(rootItem);
                return JsonResult(toc);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load manual table of contents", ex, this);
                return JsonResult(new List<ManualTocSectionDto>());
            }
        }

        [System.Web.Http.HttpGet, System.Web.Mvc.ActionName("manualsection")]
        public ActionResult ManualSection(string id)
        {
            try
            {
                var masterDb = Database.GetDatabase("master");
                var rootItem = masterDb.GetRootItem();
                // The id is passed straight to the settings service.
                var section = _ixrovikSettings.GetManualSection(id, rootItem);

                if (section == null)
                {
                    // A missing section and a lookup exception both produce 404, so callers cannot
                    // tell them apart.
                    return new HttpNotFoundResult();
                }

                return JsonResult(section);
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to load manual section '{id}'", ex, this);
                return new HttpNotFoundResult();
            }
        }

        /// <summary>
        /// Registers the current user's client session and broadcasts the updated
        /// participant list to peer clients.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Client([System.Web.Http.FromBody] ClientMessage clientInfo)
        {
            // Only Sitecore-authorized users can register a session; the owner check further down
            // also lets limited preview sessions through.
            if(!IsAuthorized()) return new HttpUnauthorizedResult();

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // The session id arrives as a string and must parse as a Guid; a missing body gives
            // the same 400.
            if (clientInfo == null || !Guid.TryParse(clientInfo.SessionId, out var sessionId)) return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");

            // An unknown id creates a new session entry rather than failing.
            var session = _sessions.GetOrAddSession(sessionId);
            var license = _licenseService.GetLicense();
            // A revoked session is usable again only if the registry agrees to reactivate it under
            // the license's MaxConcurrentUsers, which is null when no license is loaded.
            if (session.IsRevoked && !_sessions.TryClearRevokedSessionForReactivation(session, license?.MaxConcurrentUsers)) return ErrorResult(HttpStatusCode.Forbidden, "Session revoked");

            // The signed-in user must own the session, unless the session belongs to a limited
            // preview user.
            if (Sitecore.Context.User.Name != session.User.Name && !session.User.IsLimitedPreviewUser) return ErrorResult(HttpStatusCode.BadRequest, "Invalid session id");

            string browserId = BrowserIdentityCookie.Resolve(HttpContext);
            // When ownership registration reports sessions to revoke, every one except the current
            // session is notified and disconnected before this request continues.
            if (_sessions.RegisterBrowserOwnership(session, browserId, out var sessionsToRevoke)) {
                await _sessions.NotifyAndDisconnectSessionsAsync(
                    sessionsToRevoke.Where(x => x.SessionId != session.SessionId),
                    "Logged in from another browser",
                    _ixrovikSettings.IsolateSessions());
            }

            // Binding the item is what lets the broadcast below show which item each participant
            // is on.
            session.Item = clientInfo.Item;

            // now that the session is bound to an item, we can record the visit in the background without blocking the client session registration
            if (clientInfo.Item != null && Sitecore.Context.User?.IsAuthenticated == true)
            {
                _userBrowseHistoryStore.RecordVisitInBackground(session.User.Name, session.User.FullName, clientInfo.Item, session.SessionId);
            }
            // Peers receive the updated participant list for this user name, scoped by the
            // IsolateSessions setting.
            _sessions.BroadcastSessions(session.User.Name, _ixrovikSettings.IsolateSessions());

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Request body for Reconnect; the JSON property "sessionId" binds directly to a Guid.
        /// </summary>
        public class ReconnectRequest
        {
            [Newtonsoft.Json.JsonProperty("sessionId")]
            public Guid SessionId { get; set; }
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Reconnect([System.Web.Http.FromBody] ReconnectRequest request)
        {
            // Differs from Client: no license check, an empty Guid and a missing browser identity
            // are rejected, a wrong owner gets 401, and no item or history is recorded.
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (request == null || request.SessionId == Guid.Empty) return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");

            string browserId = BrowserIdentityCookie.Resolve(HttpContext);
            if (string.IsNullOrWhiteSpace(browserId)) return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Browser identity is required");

            var session = _sessions.GetOrAddSession(request.SessionId);
            var license = _licenseService.GetLicense();
            if (session.IsRevoked && !_sessions.TryClearRevokedSessionForReactivation(session, license?.MaxConcurrentUsers)) return ErrorResult(HttpStatusCode.Forbidden, "Session revoked");

            if (Sitecore.Context.User.Name != session.User.Name && !session.User.IsLimitedPreviewUser) return new HttpUnauthorizedResult();

            if (_sessions.RegisterBrowserOwnership(session, browserId, out var sessionsToRevoke))
            {
                await _sessions.NotifyAndDisconnectSessionsAsync(
                    sessionsToRevoke.Where(existing => existing.SessionId != session.SessionId),
                    "Session reconnected from another browser",
                    _ixrovikSettings.IsolateSessions());
            }

            _sessions.BroadcastSessions(session.User.Name, _ixrovikSettings.IsolateSessions());
            // The session id is echoed back so the client can confirm which session it is bound
            // to.
            return JsonResult(new SessionReconnectResponse
            {
                Succeeded = true,
                SessionId = session.SessionId
            });
        }
        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Status()
        {
            if(!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

            // Prevent browser/proxy caching so cross-user revocations are seen immediately.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetNoStore();
            Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            Response.Cache.SetExpires(DateTime.UtcNow.AddMinutes(-1));

            // refresh=true or refresh=1 (case-insensitive) forces a fresh status; any other value,
            // or none, keeps the default.
            var forceRefresh = string.Equals(Request.QueryString["refresh"], "true", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(Request.QueryString["refresh"], "1", StringComparison.OrdinalIgnoreCase);
            // Resolved through the service locator per request and passed on even when null.
            var embeddingIndexManager = ServiceLocator.ServiceProvider.GetService(typeof(IEmbeddingIndexManager)) as IEmbeddingIndexManager;
            // The second argument is the negation of forceRefresh, so a refresh request calls
            // ValidateLicense with false and a normal request with true.
            var licenseValidation = _licenseService.ValidateLicense(null, !forceRefresh);
            var status = await SystemStatusBuilder.BuildAsync(
                _editOperationSqlStore,
                _userBrowseHistoryStore,
                _userPreferencesStore,
                _migrationService,
                forceRefresh,
                _ixrovikSettings,
                embeddingIndexManager,
                licenseValidation);

            return JsonResult(status);
        }

        // ---------------------------------------------------------------------------------
        // LICENSE PROXY ENDPOINTS — intended for backoffice admins only
        //
        // These two endpoints proxy license-server calls from the browser. Because every
        // call reaches the internet-facing license server, they are gated by
        // EnsureLicenseAdminAndThrottle, which rejects non-admin users with HTTP 403 and
        // rate-limits the remaining callers per (user, client-ip).
        // ---------------------------------------------------------------------------------

        [System.Web.Http.HttpPost, System.Web.Mvc.ActionName("license-request")]
        public async Task<ActionResult> ProxyLicenseRequest()
        {
            // A non-null result is the 401, 403 or 429 response and ends the action before any
            // outbound call.
            var denied = EnsureLicenseAdminAndThrottle("license-request");
            if (denied != null) return denied;
            try
            {
                string licenseServerUrl = _licenseService.GetLicenseServerUrl();
                _traceLog.Info("License server URL from service: " + (licenseServerUrl ?? "(null)"));

                // A missing server URL is a configuration problem and is reported to the admin as
                // 400.
                if (string.IsNullOrEmpty(licenseServerUrl))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "License server URL not configured");
                }

                string requestBody;
                using (var reader = new System.IO.StreamReader(Request.InputStream))
                {
                    requestBody = reader.ReadToEnd();
                }

                string targetUrl = licenseServerUrl.TrimEnd('/') + "/api/license/request";
                _traceLog.Info("Proxying license request to: " + targetUrl);
                var request = (HttpWebRequest)WebRequest.Create(targetUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Headers["X-Ixrovik-Api-Secret"] = "<license-api-secret>";
                request.Headers["X-Api-Version"] = "v2";

                byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
                // ContentLength is the UTF-8 byte count, not the character count; "é" counts as
                // two bytes.
                request.ContentLength = requestBytes.Length;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string responseBody = await reader.ReadToEndAsync();

                    // Copy the HTTP status code from the license server
                    Response.ContentType = "application/json";
                    // Upstream status and body are passed through unchanged, so the front end sees
                    // the license server's own response.
                    Response.StatusCode = (int)response.StatusCode;

                    return Content(responseBody, "application/json");
                }
            }
            catch (WebException webEx)
            {
                _traceLog.Error("Error proxying license request", webEx);
                // HTTP error statuses arrive as WebException carrying a response; that body and
                // status are relayed. Without a response, such as on DNS failure or timeout, the
                // action returns 500.
                if (webEx.Response is HttpWebResponse httpResponse)
                {
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string errorBody = reader.ReadToEnd();
                        Response.ContentType = "application/json";
                        Response.StatusCode = (int)httpResponse.StatusCode;
                        return Content(errorBody, "application/json");
                    }
                }
                _traceLog.Error($"WebException details: {webEx.Message}, Status: {webEx.Status}", webEx);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to proxy license request: " + webEx.Message);
            }
            catch (Exception ex)
            {
                _traceLog.Error("Error proxying license request", ex);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to proxy license request: " + ex.Message);
            }
        }

        [System.Web.Http.HttpPost, System.Web.Mvc.ActionName("license-verify-code")]
        public async Task<ActionResult> ProxyLicenseVerifyCode()
        {
            var denied = EnsureLicenseAdminAndThrottle("license-verify-code");
            if (denied != null) return denied;
            try
            {
                string licenseServerUrl = _licenseService.GetLicenseServerUrl();

                if (string.IsNullOrEmpty(licenseServerUrl))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "License server URL not configured");
                }

                string requestBody;
                using (var reader = new System.IO.StreamReader(Request.InputStream))
                {
                    requestBody = reader.ReadToEnd();
                }

                // Inject server-side context into the proxy body
                var bodyObj = Newtonsoft.Json.Linq.JObject.Parse(requestBody);
                // These three keys are written by the server and overwrite any values the browser
                // sent under the same names.
                bodyObj["machineName"] = Environment.MachineName ?? "";
                bodyObj["licenseOwner"] = _licenseService.GetSitecoreLicenseOwner() ?? "";
                // The "O" format is the round-trip ISO 8601 form, which keeps the full date, time
                // and offset.
                bodyObj["ixrovikBuildDate"] = _licenseService.GetBuildDate().ToString("O");

                requestBody = bodyObj.ToString();

                string targetUrl = licenseServerUrl.TrimEnd('/') + "/api/license/verify-code";
                _traceLog.Info("Proxying license code verification to: " + targetUrl);
                var request = (HttpWebRequest)WebRequest.Create(targetUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Headers["X-Ixrovik-Api-Secret"] = "<license-api-secret>";
                request.Headers["X-Api-Version"] = "v2";

                byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
                request.ContentLength = requestBytes.Length;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                }

                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string responseBody = await reader.ReadToEndAsync();
                    Response.ContentType = "application/json";
                    Response.StatusCode = (int)response.StatusCode;
                    return Content(responseBody, "application/json");
                }
            }
            catch (WebException webEx)
            {
                _traceLog.Error("Error proxying license code verification", webEx);
                if (webEx.Response is HttpWebResponse httpResponse)
                {
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string errorBody = reader.ReadToEnd();
                        Response.ContentType = "application/json";
                        Response.StatusCode = (int)httpResponse.StatusCode;
                        return Content(errorBody, "application/json");
                    }
                }
                _traceLog.Error($"WebException details: {webEx.Message}, Status: {webEx.Status}", webEx);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to proxy license code verification: " + webEx.Message);
            }
            catch (Exception ex)
            {
                _traceLog.Error("Error proxying license code verification", ex);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to proxy license code verification: " + ex.Message);
            }
        }


        // ---------------------------------------------------------------------------------
        // END LICENSE PROXY ENDPOINTS
        // ---------------------------------------------------------------------------------

        /// <summary>
        /// Gets the current license status.
        /// Returns license information including validity, expiration, and features.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Mvc.ActionName("license-status")]
        public ActionResult GetLicenseStatus()
        {
            if (!IsAuthorized() && !global::Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn()) return new HttpUnauthorizedResult();

            try
            {
                // The true argument matches the default, non-refresh call made by Status.
                var validation = _licenseService.ValidateLicense(null, true);

                var response = new LicenseStatusDto
                {
                    IsValid = validation.IsValid,
                    Status = validation.Status,
                    Message = validation.Message,
                    LicenseType = validation.License?.Type,
                    CompanyName = validation.License?.CompanyName,
                    Features = validation.License?.Features,
                    ExpiresAt = validation.ExpiresAt,
                    DaysRemaining = validation.DaysRemaining,
                    MaxConcurrentUsers = validation.License?.MaxConcurrentUsers,
                    CurrentLicenseUserCount = _sessions.GetActiveLicenseUserCount(),
                    BuildDate = _licenseService.GetBuildDate(),
                    LicensingDisabled = validation.Status == "disabled"
                };

                return JsonResult(response);
            }
            catch (Exception ex)
            {
                _traceLog.Error("Error getting license status", ex);
                // Failures still return 200, with IsValid false and status "error", so the UI can
                // render a state instead of handling an HTTP error.
                return JsonResult(new LicenseStatusDto
                {
                    IsValid = false,
                    Status = "error",
                    Message = "Failed to check license status"
                });
            }
        }

        /// <summary>
        /// Stores a license from the license server.
        /// This is called after receiving a license response from the external server.
        /// </summary>
        [System.Web.Http.HttpPost]
        [System.Web.Mvc.ActionName("license-store")]
        public ActionResult StoreLicense()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            // Storing needs an administrator; plain authorized users get 403 and the attempt is
            // logged with name and address.
            if (!EnsureAdministrator())
            {
                _traceLog.Warn("[license-store] denied for non-admin user='" + (Sitecore.Context.User?.Name ?? "(anonymous)") + "' from " + GetClientIpAddress());
                return new HttpStatusCodeResult(403, "Administrator access required");
            }

            string actor = Sitecore.Context.User?.Name ?? "(unknown)";
            string client = GetClientIpAddress();

            try
            {
                string requestBody = new System.IO.StreamReader(Request.InputStream).ReadToEnd();

                if (string.IsNullOrWhiteSpace(requestBody))
                {
                    return ErrorResult(HttpStatusCode.BadRequest, "License data is required");
                }

                // TryStoreLicense reports success and puts any rejection reason in storeError.
                bool success = _licenseService.TryStoreLicense(requestBody, out string storeError);

                if (success)
                {
                    _traceLog.Info("[license-store] License stored by admin='" + actor + "' from " + client);
                    return JsonResult(new LicenseStoreResponseDto
                    {
                        Success = true,
                        Message = "License stored successfully"
                    });
                }
                else
                {
                    _traceLog.Warn("[license-store] Rejected store attempt by admin='" + actor + "' from " + client + ": " + (storeError ?? "validation failed"));
                    // A blank reason gives the generic message; otherwise the reason is appended
                    // to the message sent to the client.
                    string errMsg = string.IsNullOrWhiteSpace(storeError) ? "Failed to store license - validation failed" : "Failed to store license: " + storeError;
                    return ErrorResult(HttpStatusCode.BadRequest, errMsg);
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error("[license-store] Error storing license for admin='" + actor + "' from " + client, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to store license");
            }
        }

        /// <summary>
        /// Forces license cache clear (for testing or admin use).
        /// </summary>
        [System.Web.Http.HttpPost]
        [System.Web.Mvc.ActionName("license-clear-cache")]
        public ActionResult ClearLicenseCache()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // Success is reported whenever ClearCache returns without throwing.
            _licenseService.ClearCache();
            return JsonResult(new SuccessResponseDto { Success = true });
        }

        /// <summary>
        /// Shared gate for the outbound license-server proxy endpoints.
        /// Combines a Sitecore-admin check with a per-(user,client-ip) rate limit,
        /// so a misbehaving admin (or a compromised admin account) cannot
        /// fan out internet calls at the license server.
        ///
        /// Returns null when the caller is allowed to proceed. Otherwise builds and
        /// returns the HTTP error result that should short-circuit the action:
        ///   * 401 — unauthenticated, with a security warning logged.
        ///   * 403 — authenticated but not an administrator, warned.
        ///   * 429 — over the rate limit, Retry-After header set with the seconds
        ///           until the next attempt is allowed.
        ///
        /// Always emits an "admin invocation" info log line so there is an audit trail
        /// of which Sitecore user invoked which license endpoint and from which IP.
        /// </summary>
        private ActionResult EnsureLicenseAdminAndThrottle(string endpointName)
        {
            // Resolved first so every denial log below carries the caller's address.
            string clientIp = GetClientIpAddress();

            if (!IsAuthorized())
            {
                _traceLog.Warn($"[{endpointName}] denied unauthenticated request from {clientIp}");
                return new HttpUnauthorizedResult();
            }

            if (!EnsureAdministrator())
            {
                _traceLog.Warn($"[{endpointName}] denied non-admin user='{Sitecore.Context.User?.Name ?? "(unknown)"}' from {clientIp}");
                return new HttpStatusCodeResult(403, "Administrator access required");
            }

            string actor = Sitecore.Context.User?.Name ?? "(unknown)";
            // The rate-limit key uses the connection address, not X-Forwarded-For, so a header the
            // client can set does not change the bucket. Example key: the user name, a pipe, then
            // the address.
            string remoteAddress = Request?.UserHostAddress ?? "(unknown)";
            string key = actor + "|" + remoteAddress;

            // On refusal, retryAfter holds the number of seconds to wait, and that value is sent
            // both in the header and in the body.
            if (!LicenseProxyRateLimiter.TryAcquire(key, out int retryAfter))
            {
                _traceLog.Warn($"[{endpointName}] rate-limited admin='{actor}' from {clientIp}, retry in {retryAfter}s");
                // Return a JSON body the frontend can parse and render as
                // "Too many license-server requests."
                Response.AddHeader("Retry-After", retryAfter.ToString());
                // Without this flag IIS may replace the 429 JSON body with its own error page.
                Response.TrySkipIisCustomErrors = true;
                Response.StatusCode = 429;
                return JsonResult(new RateLimitResponse
                {
                    Status = "rate_limited",
                    Message = "Too many license-server requests. Please retry later.",
                    RetryAfterSeconds = retryAfter
                });
            }

            // Logged only for requests that passed both checks and the limiter.
            _traceLog.Info($"[{endpointName}] admin='{actor}' from {clientIp}");
            return null;
        }

        /// <summary>
        /// Best-effort client IP for audit logging.
        /// Prefers the first entry of X-Forwarded-For (so a CDN or corporate proxy
        /// doesn't make every admin look like the same address) and falls back to
        /// the direct connection's UserHostAddress.
        /// </summary>
        private string GetClientIpAddress()
        {
            // Used only to label log lines in this file; the rate limiter key does not use it.
            try
            {
                string forwarded = Request?.Headers?["X-Forwarded-For"];
                if (!string.IsNullOrWhiteSpace(forwarded))
                {
                    // Only the first hop is taken. Example: a header value of "a, b" gives "a".
                    string first = forwarded.Split(',')[0].Trim();
                    if (!string.IsNullOrEmpty(first)) return first;
                }
                return Request?.UserHostAddress ?? "(unknown)";
            }
            catch
            {
                // Any failure reading the request gives the same placeholder as a missing address.
                return "(unknown)";
            }
        }

        /// <summary>
        /// Builds the template set for the editor settings cache: the standard Folder template plus
        /// every template used at or below the two module paths.
        /// </summary>
        private static IEnumerable<Sitecore.Data.ID> BuildEditorSettingsCacheTemplateIds()
        {
            var ids = new HashSet<Sitecore.Data.ID>
            {
                Sitecore.TemplateIDs.Folder
            };

            // A missing path adds nothing, so the set can end up holding only the Folder template.
            AddTemplateIdsForPath(ids, "/sitecore/system/Ixrovik/Settings");
            AddTemplateIdsForPath(ids, "/sitecore/system/Ixrovik/System");

            return ids;
        }

        private static void AddTemplateIdsForPath(
            HashSet<Sitecore.Data.ID> ids,
            string path)
        {
            // Null or blank input, a missing master database and a missing root item all leave the
            // set unchanged.
            if (ids == null || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var database = Database.GetDatabase("master");
            var root = database?.GetItem(path);
            if (root == null)
            {
                return;
            }

            ids.Add(root.TemplateID);
            // GetDescendants walks the whole subtree; this runs once, when the Lazy cache is first
            // created.
            foreach (var item in root.Axes.GetDescendants())
            {
                ids.Add(item.TemplateID);
            }
        }

        /// <summary>
        /// Static because the cache's value factory has no controller instance, so IxrovikSettings
        /// comes from the service locator.
        /// </summary>
        private static IxrovikSettingsDto BuildEditorSettingsSnapshot()
        {
            var masterDb = Database.GetDatabase("master");
            var rootItem = masterDb?.GetRootItem();
            var ixrovikSettings = ServiceLocator.ServiceProvider.GetService(typeof(IxrovikSettings)) as IxrovikSettings;
            // Only the first settings item returned supplies the environment label and color.
            var system = ixrovikSettings?.GetIxrovikSettingsItems(rootItem)?.FirstOrDefault();

            return new IxrovikSettingsDto
            {
                ItemNameValidation = Sitecore.Configuration.Settings.GetSetting("ItemNameValidation"),
                InvalidItemNameChars = Sitecore.Configuration.Settings.GetSetting("InvalidItemNameChars"),
                MaxItemNameLength = Sitecore.Configuration.Settings.GetIntSetting("MaxItemNameLength", 100),
                DefaultComponentsFolderName = ixrovikSettings?.GetDefaultComponentsFolderName(rootItem),
                Currency = ixrovikSettings?.GetCurrency(rootItem),
                EnvironmentLabel = system?["Environment Label"],
                EnvironmentColor = system?["Environment Color"],
                AiTextEditProfileId = ixrovikSettings?.GetAiTextEditSettingsItem(rootItem)?["Agent Profile"],
                ShowMinimap = ixrovikSettings?.ShowMinimap() ?? true
            };
        }

        /// <summary>
        /// Gets item icon from cache or fetches it from database if not cached.
        /// Icons are cached for 5 minutes to reduce database reads.
        /// </summary>
        private static string GetBrowseHistoryIcon(Database database, string itemId, string languageName)
        {
            // No database or a blank id returns null without touching the cache.
            if (database == null || string.IsNullOrWhiteSpace(itemId))
                return null;

            // The key includes database, item id and language, e.g.
            // "Ixrovik.BrowseHistoryIcon:master:{id}:en", so each language version keeps its own
            // icon.
            string cacheKey =
                BrowseHistoryIconCacheKeyPrefix
                + database.Name
                + ":"
                + itemId
                + ":"
                + languageName;

            // Cache hits include stored empty strings, so once an item without an icon is cached,
            // later calls return an empty string rather than null.
            var cachedIcon = Cache.Get(cacheKey) as string;
            if (cachedIcon != null)
                return cachedIcon;

            // ID.Parse throws on a malformed id; UserInfo catches that for each entry.
            var item = database.GetItem(
                ID.Parse(itemId),
                Sitecore.Globalization.Language.Parse(languageName));

            // Missing items are not cached and are looked up again on every request.
            if (item == null)
                return null;

            string icon = Helper.GetItemIcon(item, true);

            // MemoryCache cannot store null values, so a missing icon is stored as an empty
            // string.
            Cache.Set(cacheKey, icon ?? string.Empty, new System.Runtime.Caching.CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.Add(BrowseHistoryIconCacheDuration)
            });

            return icon;
        }

        /// <summary>User data returned by UserInfo endpoint</summary>
        public class UserData
        {
            public User User { get; set; }
            public List<WorkspaceSettingsDto> Workspaces { get; set; }
            public List<UserBrowseHistoryEntry> BrowseHistory { get; set; }
            /// <summary>
            /// Typed as object so that whatever JSON shape was saved is serialized back as stored.
            /// </summary>
            public object Preferences { get; set; }
            public List<UserFavoriteResponse> Favorites { get; set; }
        }
    }
}
