/*
 * Wires the Ixrovik server into an ASP.NET Core WebApplication. It first sets process-wide static
 * hooks (kernel availability, request origin, service locator, user directory, account ids), then
 * registers middleware whose order is the order each request passes through, and finally maps
 * endpoints. The editor frontend is served either from a built static folder or from a Vite dev
 * server. ResolveEditorFrontendServing picks the mode once, as a singleton, and
 * PrepareIxrovikFrontend turns static mode into one file provider shared by the early asset branch
 * and the later /ixrovik shell handler. The environment extension reads KernelAvailability, so it
 * must run after that is installed.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using System.Web.Mvc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;
using Ixrovik.Preview.Protocol;
using Ixrovik.Users;
using Ixrovik.Server.Capture;
using Ixrovik.Server.Content;
using Ixrovik.Server.Content.Webhooks;
using Ixrovik.Server.Preview;
using Ixrovik.Server.Security;
using Ixrovik.Server.Web.Mvc.Hosting;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Server.Canvas;

namespace Ixrovik.Server;

/// <summary>
/// Extension entry point on WebApplication; every method it calls here needs the built service
/// provider, so it runs after the app is built.
/// </summary>
public static class IxrovikServerApp
{
    /// <summary>
    /// Carries one provider instance and its absolute root, so the asset branch and the shell
    /// handler read the same folder through the same provider.
    /// </summary>
    internal sealed record StaticFrontendFiles(PhysicalFileProvider Provider, string Path);

    /// <summary>
    /// Base path of the editor shell; the asset entries in StaticFrontendFilePaths are appended to
    /// it, so "/assets" is matched as "/ixrovik/assets".
    /// </summary>
    private const string IxrovikFrontendPath = "/ixrovik";

    // Dev-time pointer at the Vite server that hosts the editor UI; only read
    // when the static editor is not served.
    private const string IxrovikFrontendDevServerConfigKey = "IxrovikFrontend:DevServerBaseUrl";
    /// <summary>
    /// A relative value resolves against the content root after a leading "~/" or "~\" is removed;
    /// a blank value means the default folder.
    /// </summary>
    private const string IxrovikFrontendStaticFilesConfigKey = "IxrovikFrontend:StaticFilesPath";
    /// <summary>
    /// Read as a nullable bool; when unset, the hosting environment decides (see
    /// IsStaticFrontendRequired).
    /// </summary>
    private const string IxrovikFrontendRequireStaticFilesConfigKey = "IxrovikFrontend:RequireStaticFiles";
    private const string DefaultStaticFilesFolder = "editor";
    /// <summary>
    /// Looked up as a configuration key, not through Environment directly.
    /// </summary>
    private const string IxrovikDevServerUrlEnvironmentVariable = "IXROVIK_DEV_SERVER_URL";
    /// <summary>
    /// Used only when neither dev-server setting yields a non-blank value.
    /// </summary>
    private const string DefaultViteDevServerBaseUrl = "http://localhost:8283";

    /// <summary>
    /// Each Use call appends a stage, so a stage sees a request only if every earlier stage passed
    /// it on. Extra assemblies join the one holding Init for MVC discovery.
    /// </summary>
    public static WebApplication UseIxrovikServer(
        this WebApplication app,
        params Assembly[] additionalMvcAssemblies
    )
    {
        // Record whether a content kernel is composed in this process.
        KernelAvailability.Install(app.Services.GetService<IContentEventSourceAttacher>() != null);

        // Per-request base for absolute URLs, derived from the inbound HTTP request.
        var originAccessor = app.Services.GetRequiredService<IHttpContextAccessor>();
        RequestOrigin.Source = () =>
        {
            var request = originAccessor.HttpContext?.Request;
            return request is null
                ? "http://localhost"
                : new Uri($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}")
                    .GetLeftPart(UriPartial.Authority);
        };

        // Registered before every other stage in this method, so any request change it makes is
        // seen by all later stages. The setting is passed as a delegate rather than as a value.
        app.UseForwardedRequestOrigin(() => HostSettings.GetSetting("Ixrovik.CsrfGuard.TrustedProxies"));
        // Reads KernelAvailability.IsComposed, so it must follow the Install call at the top of
        // this method.
        app.UseIxrovikServerEnvironment();

        // Process-wide static hooks, set during startup before the pipeline serves any request.
        ServiceLocator.ServiceProvider = app.Services;
        AmbientUserDirectory.Initialize(app.Services.GetRequiredService<IUserDirectory>(), app.Services.GetRequiredService<ISignInService>());
        Ixrovik.Users.AccountIds.Install(app.Services.GetRequiredService<IAccountIdDirectory>());
        // Runs ahead of the root redirect and the authentication gates, so a root request carrying
        // an item id gets the notice without signing in.
        app.UseIxrovikNoRenderingHostNotice();
        app.UseRootLandingRedirect();
        // First resolution of the EditorFrontendServing singleton, so strict-mode failures throw
        // here at startup. Null means not static, and both frontend stages below treat it that
        // way.
        var staticFrontend = PrepareIxrovikFrontend(app);
        // Asset paths are answered before authentication, so they need no sign-in. The shell page
        // itself comes later, in UseIxrovikFrontend.
        app.UseIxrovikFrontendAssets(staticFrontend);
        app.UseRuntimeEditorBridgeRuntime();
        app.UseIxrovikPreviewHeadRoutes();
        app.UseIxrovikCaptureWorkerRoutes();
        app.UseIxrovikWebhookReceiver();
        app.UseRealtimeHandshakeLog();
        app.UseAuthentication();
        app.UseAuthorization();
        // Establish the authenticated runtime principal for each request before
        // the shell, realtime, MVC, or legacy integration surfaces run.
        app.UseRuntimeUserIdentity();
        app.UseNamedRefusal();
        app.UseIxrovikAuthConfig();
        app.UseRuntimeAuthenticationGate();
        app.UseRuntimeMustChangePasswordGate();
        app.UseReviewGuestReading();
        app.UseContentPrefetchScopes();
        // Project-side content request scopes, composed into the request pipeline.
        foreach (var scope in app.Services.GetServices<IContentRequestScope>())
        {
            // Each scope's InvokeAsync becomes inline middleware in the order GetServices returns
            // them, which is their registration order. They sit between the prefetch scopes and
            // the preview editor routes.
            app.Use(scope.InvokeAsync);
        }
        app.UseIxrovikPreviewEditorRoutes();
        // Must precede MapIxrovikRealtime so endpoints mapped there can accept WebSocket upgrades.
        app.UseWebSockets();
        app.MapIxrovikRealtime();
        app.UseRuntimeRenderingProxy();
        // The /ixrovik shell page is registered after the authentication gates and the rendering
        // proxy. Requests it does not claim continue to MVC.
        app.UseIxrovikFrontend(staticFrontend);
        // The Init assembly comes first, and Distinct drops repeats, so passing it again in
        // additionalMvcAssemblies does not add it twice.
        app.UseIxrovikMvc(
            [new PathString("/ixrovik/socket"), new PathString("/ixrovik/realtime/stream"), new PathString("/ixrovik/realtime/status"), new PathString("/ixrovik/realtime/send")],
            new[] { typeof(Init).Assembly }.Concat(additionalMvcAssemblies).Distinct().ToArray()
        );
        app.MapContentIcons();
        app.MapRuntimeLogin();
        app.MapPersonLinks();
        app.MapAdministratorSetup();
        app.MapRuntimeChangePassword();
        app.MapRuntimeSecurityAdmin();
        app.MapContentBrowse();
        app.MapRenderingHostSettings();
        app.MapRenderedMarkers();
        app.MapRenderedData();
        app.MapRenderSource();
        app.MapShownItems();
        app.MapGraphQL();
        app.MapLayoutView();
        app.MapContentWebhookAdmin();

        // Returned for chaining.
        return app;
    }

    // Revved assets get a year + immutable; the unrevved flags, emoji and icon get a day.
    // Paths not listed here are not served by the asset branch.
    private static readonly (string File, bool IsFolder, string CacheControl)[] StaticFrontendFilePaths =
        [("/assets", true, "public,max-age=31536000,immutable"), ("/flags", true, "public,max-age=86400"), ("/emoji", true, "public,max-age=86400"), ("/icon.svg", false, "public,max-age=86400")];

    /// <summary>
    /// First match wins. Folders match whole segments, so /ixrovik/assetsX is not matched by
    /// /assets. Returns null for unlisted paths, which keeps them out of the asset branch.
    /// </summary>
    private static string? StaticFrontendCacheControl(PathString requestPath)
    {
        // Example: "/ixrovik/flags/de.svg" fails the "/assets" segment check, then passes "/flags"
        // and gets one day. "/ixrovik/icon.svg/x" returns null, because icon.svg is matched only
        // by exact equality.
        foreach (var (file, isFolder, cacheControl) in StaticFrontendFilePaths)
        {
            var path = IxrovikFrontendPath + file;
            if (isFolder ? requestPath.StartsWithSegments(path, StringComparison.OrdinalIgnoreCase)
                : requestPath.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return cacheControl;
            }
        }
        return null;
    }

    /// <summary>
    /// The factory runs when the singleton is first resolved, not at registration. The mode is then
    /// fixed for the app's lifetime.
    /// </summary>
    internal static IServiceCollection AddEditorFrontendServing(IServiceCollection services)
    {
        return services.AddSingleton(sp =>
            ResolveEditorFrontendServing(
                sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<IHostEnvironment>(),
                sp.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Server.Frontend")));
    }

    /// <summary>
    /// Decision order: usable static path gives StaticFiles; otherwise strict mode throws;
    /// otherwise DevelopmentServer. Example: in Production with no setting and no
    /// editor/index.html, strict mode defaults on and this throws.
    /// </summary>
    internal static EditorFrontendServing ResolveEditorFrontendServing(
        IConfiguration configuration,
        IHostEnvironment environment,
        ILogger logger)
    {
        // Trimming happens here; a missing key stays null, which later selects the default
        // "editor" folder.
        var configuredStaticFilesPath = configuration[IxrovikFrontendStaticFilesConfigKey]?.Trim();
        if (TryResolveConfiguredOrDefaultStaticFrontendPath(
            environment.ContentRootPath,
            configuredStaticFilesPath,
            out var staticFilesPath))
        {
            logger.LogInformation(
                "[IxrovikFrontend] Serving the static editor from {StaticFilesPath}.",
                staticFilesPath);

            return EditorFrontendServing.StaticFiles(staticFilesPath);
        }

        // Throwing here surfaces when the singleton is first resolved, which is
        // PrepareIxrovikFrontend at startup.
        if (IsStaticFrontendRequired(configuration, environment))
        {
            // Strict mode: no silent fallback to the Vite development server.
            var detail = string.IsNullOrWhiteSpace(configuredStaticFilesPath)
                ? $"No static editor path was configured and {Path.Combine(environment.ContentRootPath, DefaultStaticFilesFolder)} has no index.html."
                : $"The configured static editor path does not contain index.html: {configuredStaticFilesPath}";

            throw new InvalidOperationException(
                detail + " Strict static mode is on (IxrovikFrontend:RequireStaticFiles, the default outside Development); the Runtime host will not fall back to the Vite development server.");
        }

        // An unset path falls back silently. Only a configured but unusable path logs a warning.
        if (!string.IsNullOrWhiteSpace(configuredStaticFilesPath))
        {
            logger.LogWarning(
                "[IxrovikFrontend] Static editor path does not contain index.html: {StaticFilesPath}; falling back to the dev server.",
                configuredStaticFilesPath);
        }

        return EditorFrontendServing.DevelopmentServer;
    }

    /// <summary>
    /// Creates one PhysicalFileProvider per app and disposes it on ApplicationStopped. Returns null
    /// in dev-server mode.
    /// </summary>
    internal static StaticFrontendFiles? PrepareIxrovikFrontend(WebApplication app)
    {
        var frontend = app.Services.GetRequiredService<EditorFrontendServing>();
        if (frontend.Mode != EditorFrontendServingMode.StaticFiles)
        {
            return null;
        }

        // The root was made absolute by Path.GetFullPath in TryResolveStaticFrontendPath, which
        // PhysicalFileProvider requires.
        var provider = new PhysicalFileProvider(frontend.StaticFilesPath!);
        app.Lifetime.ApplicationStopped.Register(provider.Dispose);
        return new StaticFrontendFiles(provider, frontend.StaticFilesPath!);
    }

    internal static WebApplication UseIxrovikFrontendAssets(
        this WebApplication app,
        StaticFrontendFiles? staticFrontend)
    {
        // In dev-server mode no branch is added, so asset-looking requests travel down the main
        // pipeline.
        if (staticFrontend is null)
        {
            return app;
        }

        // Only GET and HEAD requests for listed asset paths enter this branch. Anything else,
        // including /ixrovik itself, continues down the main pipeline.
        app.UseWhen(context =>
                (HttpMethods.IsGet(context.Request.Method)
                    || HttpMethods.IsHead(context.Request.Method))
                && StaticFrontendCacheControl(context.Request.Path) is not null,
            assets =>
            {
                // With RequestPath "/ixrovik", a request for "/ixrovik/assets/app.js" reads
                // "assets/app.js" from the built folder. OnPrepareResponse recomputes
                // Cache-Control from the same table the branch predicate used.
                assets.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = staticFrontend.Provider,
                    // Keep the shell URL (/ixrovik) stable while serving the editor's bare
                    // /assets and /flags paths from the built editor folder.
                    RequestPath = IxrovikFrontendPath,
                    OnPrepareResponse = context =>
                        context.Context.Response.Headers.CacheControl = StaticFrontendCacheControl(
                            context.Context.Request.Path)
                });
                // Terminal 404 for listed paths with no matching file, so a missing asset never
                // falls through to the page handler or MVC. For example,
                // /ixrovik/assets/missing.js returns 404 here.
                assets.Run(static context =>
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return Task.CompletedTask;
                });
            });
        return app;
    }

    /// <summary>
    /// Registers exactly one shell handler: a file server of index.html in static mode, or a Vite
    /// proxy otherwise. With an invalid dev URL, it registers none.
    /// </summary>
    private static WebApplication UseIxrovikFrontend(this WebApplication app, StaticFrontendFiles? staticFrontend)
    {
        if (staticFrontend is not null)
        {
            app.Use(async (context, next) =>
            {
                if (!IsIxrovikFrontendPageRequest(context.Request))
                {
                    await next();
                    return;
                }

                // index.html was confirmed to exist when the mode was resolved. "no-cache" makes
                // browsers revalidate the shell on each load, while revved assets stay cached for
                // a year.
                var fileInfo = staticFrontend.Provider.GetFileInfo("index.html");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.Headers.CacheControl = "no-cache";

                // HEAD gets only the headers and the default 200 status; GET streams the file and
                // stops if the client disconnects.
                if (!HttpMethods.IsHead(context.Request.Method))
                {
                    await using var stream = fileInfo.CreateReadStream();
                    await stream.CopyToAsync(context.Response.Body, context.RequestAborted);
                }
            });

            return app;
        }

        // Reached only in dev-server mode.
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Server.Frontend");
        var configuredFrontendBaseUrl = app.Configuration[IxrovikFrontendDevServerConfigKey]?.Trim();
        // Read through configuration, so the environment variable is visible here when the
        // environment-variable source is loaded. The IxrovikFrontend key wins when both are set.
        var configuredViteUrl = app.Configuration[IxrovikDevServerUrlEnvironmentVariable]?.Trim();
        // Only reachable when static serving did not resolve. Fall back to the
        // conventional local Vite URL.
        var configuredTargetBase = FirstConfigured(configuredFrontendBaseUrl, configuredViteUrl) ?? DefaultViteDevServerBaseUrl;

        // Only absolute http or https URLs are accepted. Otherwise no shell handler is registered,
        // and /ixrovik continues to later stages.
        if (!Uri.TryCreate(configuredTargetBase, UriKind.Absolute, out var targetBase)
            || (targetBase.Scheme != Uri.UriSchemeHttp && targetBase.Scheme != Uri.UriSchemeHttps))
        {
            logger.LogWarning("[IxrovikFrontend] Disabled; invalid dev server URL: {TargetBaseUrl}.", configuredTargetBase);

            return app;
        }

        app.Use(async (context, next) =>
        {
            if (!IsIxrovikFrontendPageRequest(context.Request))
            {
                await next();
                return;
            }

            // A client is created per request from IHttpClientFactory under the name
            // "Runtime.RenderingProxy".
            var client = context.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient("Runtime.RenderingProxy");
            await ServeViteFrontendAsync(context, client, targetBase, logger);
        });

        return app;
    }

    // A host is static-ready when the built editor folder exists and carries the
    // shell entry point (index.html).
    internal static bool TryResolveConfiguredOrDefaultStaticFrontendPath(
        string contentRootPath,
        string? configuredPath,
        out string staticFilesPath)
    {
        // A blank or whitespace path means "editor" under the content root.
        return TryResolveStaticFrontendPath(
            contentRootPath,
            string.IsNullOrWhiteSpace(configuredPath) ? DefaultStaticFilesFolder : configuredPath,
            out staticFilesPath);
    }

    // Outside Development the static editor is mandatory; Development runs the Vite
    // server by default, and IxrovikFrontend:RequireStaticFiles overrides either way.
    internal static bool IsStaticFrontendRequired(IConfiguration configuration, IHostEnvironment environment)
        => configuration.GetValue<bool?>(IxrovikFrontendRequireStaticFilesConfigKey)
            ?? !environment.IsDevelopment();

    /// <summary>
    /// Example: root "/srv/app" with "~/editor" strips to "editor" and resolves to
    /// "/srv/app/editor". Returns true only if index.html exists there. On false, the out value
    /// still holds the computed path, except for blank input.
    /// </summary>
    internal static bool TryResolveStaticFrontendPath(
        string contentRootPath,
        string configuredPath,
        out string staticFilesPath)
    {
        // The out value must be set on every path; blank input leaves it empty.
        staticFilesPath = string.Empty;
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            return false;
        }

        var trimmedPath = configuredPath.Trim();
        // Both separator styles are accepted for the "~" prefix.
        if (trimmedPath.StartsWith("~/", StringComparison.Ordinal)
            || trimmedPath.StartsWith("~\\", StringComparison.Ordinal))
        {
            trimmedPath = trimmedPath[2..];
        }

        staticFilesPath = Path.GetFullPath(
            Path.IsPathRooted(trimmedPath)
                ? trimmedPath
                : Path.Combine(contentRootPath, trimmedPath));
        // Only index.html is checked; other editor files are not verified here.
        return File.Exists(Path.Combine(staticFilesPath, "index.html"));
    }

    /// <summary>
    /// Returns the first non-blank value in argument order, or null if every value is blank.
    /// Argument order gives the IxrovikFrontend key precedence over IXROVIK_DEV_SERVER_URL.
    /// </summary>
    private static string? FirstConfigured(params string?[] values)
    {
        return values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Matches only GET or HEAD for exactly "/ixrovik" or "/ixrovik/", case-insensitively; deeper
    /// paths such as "/ixrovik/x" are not shell requests.
    /// </summary>
    private static bool IsIxrovikFrontendPageRequest(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
        {
            return false;
        }

        return request.Path.Equals(IxrovikFrontendPath, StringComparison.OrdinalIgnoreCase)
            || request.Path.Equals(IxrovikFrontendPath + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always sends GET upstream, even for HEAD. The upstream status and content type are copied
    /// onto this response.
    /// </summary>
    private static async Task ServeViteFrontendAsync(
        HttpContext context,
        HttpClient client,
        Uri targetBase,
        ILogger logger)
    {
        var targetUriBuilder = new UriBuilder(targetBase)
        {
            Path = CombinePaths(targetBase.AbsolutePath, IxrovikFrontendPath),
            Query = context.Request.QueryString.HasValue ? context.Request.QueryString.Value![1..] : string.Empty
        };
        var targetUri = targetUriBuilder.Uri;

        HttpResponseMessage targetResponse;
        try
        {
            using var targetRequest = new HttpRequestMessage(HttpMethod.Get, targetUri);
            targetRequest.Headers.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml");

            targetResponse = await client.SendAsync(targetRequest, context.RequestAborted);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[IxrovikFrontend] Failed to load Vite editor shell from {TargetUri}.", targetUri);
            context.Response.StatusCode = StatusCodes.Status502BadGateway;
            await context.Response.WriteAsync($"Ixrovik Vite dev server is not reachable at {targetUri}.", context.RequestAborted);
            return;
        }

        using (targetResponse)
        {
            // Non-success statuses pass through; a Vite 404 becomes a 404 here, with its body
            // still rewritten below.
            context.Response.StatusCode = (int)targetResponse.StatusCode;
            context.Response.ContentType = targetResponse.Content.Headers.ContentType?.ToString() ?? "text/html; charset=utf-8";

            if (HttpMethods.IsHead(context.Request.Method))
            {
                return;
            }

            // The whole body is buffered as a string, because the rewrite needs the full text.
            var html = await targetResponse.Content.ReadAsStringAsync(context.RequestAborted);
            await context.Response.WriteAsync(RewriteViteHtml(html, targetBase), context.RequestAborted);
        }
    }

    private static string RewriteViteHtml(string html, Uri targetBase)
    {
        var targetAuthority = targetBase.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return html
            .Replace("=\"/", $"=\"{targetAuthority}/", StringComparison.Ordinal)
            .Replace("='/", $"='{targetAuthority}/", StringComparison.Ordinal)
            .Replace("from \"/", $"from \"{targetAuthority}/", StringComparison.Ordinal)
            .Replace("from '/", $"from '{targetAuthority}/", StringComparison.Ordinal)
            .Replace("import \"/", $"import \"{targetAuthority}/", StringComparison.Ordinal)
            .Replace("import '/", $"import '{targetAuthority}/", StringComparison.Ordinal);
    }

    /// <summary>
    /// A root base path "/" contributes nothing, so the result never starts with "//". Example:
    /// ("/", "/ixrovik") gives "/ixrovik", and ("/x/", "/ixrovik") gives "/x/ixrovik".
    /// </summary>
    private static string CombinePaths(string basePath, string path)
    {
        return (basePath == "/" ? string.Empty : basePath.TrimEnd('/')) + path;
    }

    /// <summary>
    /// Answers a GET for "/" whose sc_itemid or itemid query is non-blank with a fixed HTML notice
    /// and the default 200 status. All other requests pass on unchanged.
    /// </summary>
    private static WebApplication UseIxrovikNoRenderingHostNotice(this WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (HttpMethods.IsGet(context.Request.Method) && context.Request.Path == "/")
            {
                if (!string.IsNullOrWhiteSpace(context.Request.Query["sc_itemid"].FirstOrDefault())
                    || !string.IsNullOrWhiteSpace(context.Request.Query["itemid"].FirstOrDefault()))
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    // no-store keeps browsers and proxies from holding on to the notice.
                    context.Response.Headers.CacheControl = "no-store, no-cache";
                    await context.Response.WriteAsync(
                        """
                        <!doctype html><html lang='en'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>No rendering host configured</title><style>html,body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;font-family:Arial,sans-serif;color:#1e293b;background:#f8fafc}main{max-width:560px;padding:40px;text-align:center}h1{font-size:20px;margin:0 0 12px}p{margin:0 0 10px;color:#475569;font-size:14px;line-height:1.6}code{background:#e2e8f0;padding:2px 6px;border-radius:4px;font-size:13px}</style></head><body><main><h1>No rendering host is configured for this site</h1><p>Ixrovik serves this item's content, but no application renders it. Add a rendering host under <strong>Settings &rsaquo; Rendering Hosts</strong> (or a <code>ixrovik.host.*</code> connection string) to preview and edit this page visually.</p></main></body></html>
                        """);
                    return;
                }
            }

            await next();
        });

        return app;
    }
}

// Environment primitives are plain reads of IHostEnvironment and are installed
// unconditionally; the compat priming presupposes a composed kernel and is
// skipped otherwise.
internal static class IxrovikServerEnvironmentExtensions
{
    /// <summary>
    /// Sets the dependency resolver and the System.Web hosting content root on every start. Kernel
    /// priming happens only when KernelAvailability reports a composed kernel.
    /// </summary>
    public static IApplicationBuilder UseIxrovikServerEnvironment(this IApplicationBuilder app)
    {
        var services = app.ApplicationServices;
        IxrovikDependencyResolver.SetServiceProvider(services);
        var contentRootPath = services.GetRequiredService<IHostEnvironment>().ContentRootPath;
        HostingEnvironment.ContentRootPath = contentRootPath;

        if (!KernelAvailability.IsComposed)
        {
            return app;
        }

        var httpContextAccessor = services.GetRequiredService<IHttpContextAccessor>();
        // Unlike RequestOrigin.Source, this delegate keeps the full request URI, including path
        // and query, and returns null outside a request.
        KernelCompatPriming.PrimeEnvironment(contentRootPath, () =>
        {
            var request = httpContextAccessor.HttpContext?.Request;
            return request is null ? null : new Uri($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}");
        });
        return app;
    }
}
