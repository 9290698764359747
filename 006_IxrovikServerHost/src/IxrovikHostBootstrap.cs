namespace Ixrovik.Server.Host;

using System.Buffers;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Ixrovik.Server;
using Ixrovik.Server.Content;
using Ixrovik.Server.Media;
using Ixrovik.Server.ProjectionRetirement;
using Ixrovik.Server.SettingsExport;
using Ixrovik.Server.SettingsImport;
using Ixrovik.Users;

/// <summary>
/// The host boot, made reachable: the shell of configuration, seam composition, and endpoint
/// mapping that each host executable runs once, in this order. No call inside is conditional on
/// which content stack is composed; that difference arrives as an <see cref="IHostIntegrationProfile"/>
/// and a list of <see cref="IContentIntegrationModule"/>s.
/// </summary>
public static class IxrovikHostBootstrap
{
    /// <summary>
    /// The scenario the host-core executable runs when no scenario is configured. An integration
    /// executable has no default, and a scenario its executable does not ship is refused with both names.
    /// </summary>
    public const string HostCoreDefaultScenario = "ContentfulOnly";

    /// <summary>
    /// Runs one host executable: builds it, then runs the settings export, settings import, or
    /// projection-retirement command when one is requested, and otherwise serves until shutdown.
    /// <paramref name="profile"/> is this executable's integration profile; <paramref name="modules"/> are the
    /// content integrations it carries; <paramref name="testSupport"/> is Ixrovik's own
    /// test-support seam and is composed only under <c>IXROVIK_TESTSUPPORT=1</c>.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        IHostIntegrationProfile? profile,
        IReadOnlyList<IContentIntegrationModule> modules,
        IHostTestSupport? testSupport
    )
    {
        // Assigned by Build through its out parameter; the ready callback below reads its scenario
        // after startup.
        HostBootContext context;
        // The kernel families and tracing are set before Build so composition itself is traced.
        KernelBurndownReport.UseFamilies(profile?.KernelAssemblyFamilies);
        KernelBurndownReport.StartTracing();
        var app = Build(args, profile, modules, testSupport, out context);
        // Export and import return without starting the host, so no hosted service or listener
        // runs for them.
        if (SettingsExportCommand.IsRequested(args))
            return SettingsExportCommand.Run(app.Services, args, Console.Out);
        if (SettingsImportCommand.IsRequested(args))
            return SettingsImportCommand.Run(app.Services, args, Console.Out);
        if (ProjectionRetirementCommand.IsRequested(args))
        {
            // Projection retirement runs against a started host, so hosted services have run
            // first; the host is stopped before the exit code returns.
            await app.StartAsync();
            var commandExitCode = ProjectionRetirementCommand.Run(app.Services, args, Console.Out);
            await app.StopAsync();
            return commandExitCode;
        }

        // Runs once the server is listening, so app.Urls holds the bound addresses.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            foreach (var url in app.Urls)
                Console.WriteLine($"Ixrovik host is ready at {url.TrimEnd('/')}/ixrovik");
            KernelBurndownReport.EnterPhase("started");
            KernelBurndownReport.WriteIfRequested(
                context.Scenario,
                profile?.ProviderOwnsChain ?? false,
                app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("KernelBurndown")
            );
        });
        // Blocks until shutdown; the serving path always returns 0.
        app.Run();
        return 0;
    }

    /// <summary>
    /// Composes and maps the host exactly as <see cref="RunAsync"/> runs it, minus the launch-mode
    /// dispatch ( editor settings export / import, the projection-retirement command, and the
    /// readiness announcement ), so an integration host's E2E suite can boot the real host through the
    /// same shell and close the application afterwards.
    /// </summary>
    public static WebApplication Build(
        string[] args,
        IHostIntegrationProfile? profile,
        IReadOnlyList<IContentIntegrationModule> modules,
        IHostTestSupport? testSupport,
        out HostBootContext context
    )
    {
        // Duplicate names and test-support pairing are checked before any builder exists, so a bad
        // module list fails with nothing composed.
        ArgumentNullException.ThrowIfNull(modules);
        RefuseTwoModulesOfOneName(modules);
        var testSupportByModule = TestSupportByModule(modules, testSupport?.Integrations ?? []);
        // With no profile the account domain is "ixrovik".
        AccountNames.UseDomain(profile?.AccountDomain ?? "ixrovik");

        var builder = WebApplication.CreateBuilder(args);
        // Configuration wins over IXROVIK_SCENARIO; only host-core falls back to ContentfulOnly,
        // so an integration executable with neither set loads no overlay.
        var scenario = ResolveScenario(
            builder.Configuration["IxrovikScenario"],
            Environment.GetEnvironmentVariable("IXROVIK_SCENARIO"),
            hostCore: profile == null
        );
        if (!string.IsNullOrWhiteSpace(scenario))
        {
            var scenarioOverlayPath = Path.Combine(
                builder.Environment.ContentRootPath,
                $"appsettings.{scenario}.json"
            );
            // An overlay that isn't present isn't a scenario configuration error, it's an executable
            // mismatch: ContentfulOnly ships in host-core, AlpacaBacked and Hybrid in the two Alpaca
            // editions, and the test scenarios in the E2E executables. The boot refuses with both names.
            if (!File.Exists(scenarioOverlayPath))
            {
                throw new HostCoreBootRefusedException(
                    $"Scenario '{scenario}' is not available in this executable ({profile?.Name ?? "host-core"}): "
                        + $"no {Path.GetFileName(scenarioOverlayPath)} beside it. AlpacaBacked and Hybrid run in "
                        + "Ixrovik.Server.Host.Alpaca; ContentfulOnly in Ixrovik.Server.Host; "
                        + "the test fixture scenarios only in the E2E executables "
                        + "(Ixrovik.Server.Host.E2E, Ixrovik.Server.Host.Alpaca.E2E)."
                );
            }
            // Added only after the existence check, so the required-file load cannot fail for a
            // missing file here.
            AddScenarioOverlay(builder.Configuration, $"appsettings.{scenario}.json");
        }

        // Runs after the overlay so scenario settings are already visible to it.
        LocalDevelopmentDependencies.Ensure(builder.Configuration);

        // Test-support composition is opt-in per executable and per process: IXROVIK_TESTSUPPORT=1
        // accepts a profile's test-support seam, and a host outside Development that carries the
        // variable is refused here rather than trusted not to act on it.
        var testSupportEnabled =
            Environment.GetEnvironmentVariable("IXROVIK_TESTSUPPORT") == "1";
        // Checked before any test-support seam is called; every later use of testSupport! relies
        // on this having thrown when the seam is absent.
        RefuseTestSupportOutsideItsBounds(
            testSupportEnabled,
            carried: testSupport != null,
            builder.Environment.EnvironmentName
        );

        // Built after the overlay, so the context sees scenario settings; the profile may then add
        // configuration of its own.
        context = new HostBootContext(args, scenario, testSupportEnabled, builder.Configuration);
        profile?.ConfigureConfiguration(builder.Configuration, context);

        // The host-core executable composes no Alpaca subsystem, so it refuses both Alpaca keys.
        if (profile == null && (context.AlpacaHeadless || context.AlpacaChain))
        {
            throw new HostCoreBootRefusedException(
                "Ixrovik:AlpacaHeadless / Ixrovik:AlpacaChain are enabled but this is the host-core "
                    + "executable, which composes no Alpaca subsystem. Run Ixrovik.Server.Host.Alpaca, "
                    + "or turn both keys off."
            );
        }

        // Must run before AddIxrovikServer and builder.Build, since it replaces the Urls binding
        // with its own Kestrel listener.
        PlainHttpRedirect.TryConfigure(builder);

        var extraHttpsListener = System.Environment.GetEnvironmentVariable("IXROVIK_COMPAT_RESOURCES");
        // Only the IconThemesPath key is set, to the icon-themes/Standard folder under the given
        // directory.
        if (!string.IsNullOrWhiteSpace(extraHttpsListener))
        {
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["IconThemesPath"] = Path.Combine(extraHttpsListener, "icon-themes", "Standard"),
            });
        }

        builder.AddIxrovikServer(
            profile == null ? null : new Action<IServiceCollection>(profile.ConfigureEditorServices)
        );
        // Test-support services come before the profile's and integrations' registrations.
        if (testSupportEnabled)
            // Before the integration's own registrations and the content stack.
            testSupport!.ConfigureServices(builder, context);

        if (profile?.ComposesContent == true)
            // Compose the profile's runtime stack.
            profile.ComposeContent(builder, context);
        else
        {
            // The host-core executable composes its own seams and content stack.
            HostCoreSeamComposition.AddIxrovikHostCoreSeams(
                builder,
                settingsSection: profile?.SettingsSection ?? "Ixrovik:Settings"
            );
            HostCoreContentStackComposition.AddIxrovikHostCoreContentStack(builder);
            // Host-core only: test support adds its content services after the host-core stack.
            if (testSupportEnabled)
                testSupport!.ConfigureHostCoreContent(builder.Services);
        }
        // Server init comes after the content stack, whichever branch composed it.
        builder.AddIxrovikServerInit();

        if (profile != null)
            profile.ConfigureServices(builder, context);

        // Each integration composes its services, then its fixture when the active scenario selects one.
        var fixtures = SelectedFixtures(modules, testSupportByModule, context);
        foreach (var module in modules)
        {
            module.ConfigureServices(builder, context);
            if (fixtures.TryGetValue(module, out var fixture))
                fixture.ConfigureServices(builder, context);
        }

        // Request-lane read operations are registered after the content stack is composed above.
        builder.Services.AddIxrovikRequestReadOperations();

        // After the content stack and fixture services.
        if (profile != null)
            profile.ConfigureServicesAfterContent(builder, context);

        // All service registration ends here; everything below maps middleware and endpoints.
        var app = builder.Build();

        // Controllers and views come from the localization assembly, the test-support assemblies
        // when enabled, the profile's assemblies, and each integration's test-support assemblies.
        var mvcAssemblies = new List<Assembly> { typeof(Ixrovik.Init).Assembly };
        // Test-support assemblies are only added when enabled, so their controllers never exist
        // otherwise.
        if (testSupportEnabled)
            mvcAssemblies.AddRange(testSupport!.MvcAssemblies);
        if (profile != null)
            mvcAssemblies.AddRange(profile.MvcAssemblies);
        if (testSupportEnabled)
        {
            foreach (var module in modules)
                if (testSupportByModule.TryGetValue(module, out var moduleSupport))
                    mvcAssemblies.AddRange(moduleSupport.MvcAssemblies);
        }
        // Called before any MapGet, so the server's middleware precedes all endpoints mapped
        // below.
        app.UseIxrovikServer(mvcAssemblies.ToArray());

        app.MapGet("/runtime/health", () => Results.Text("ok"));
        // Per module: its own endpoints, then its test support's, then its fixture's.
        foreach (var module in modules)
        {
            module.MapEndpoints(app, context);
            if (testSupportEnabled && testSupportByModule.TryGetValue(module, out var moduleSupport))
                moduleSupport.MapEndpoints(app, context);
            if (fixtures.TryGetValue(module, out var fixture))
                fixture.MapEndpoints(app, context);
        }
        if (testSupportEnabled)
            testSupport!.MapEndpoints(app, context);

        // The burndown's per-request attribution reads the current request's path.
        var requestAccessor = app.Services.GetRequiredService<IHttpContextAccessor>();
        // Yields null outside a request, where no HttpContext exists.
        KernelBurndownReport.AttributeRequests(() => requestAccessor.HttpContext?.Request.Path.Value);
        if (testSupportEnabled)
        {
            // Captured at build time, so the endpoint always reports the boot scenario.
            var bootScenario = context.Scenario;
            var providerOwnsChain = profile?.ProviderOwnsChain ?? false;
            app.MapGet(
                "/ixrovik/test/loaded-assemblies",
                () =>
                    Results.Text(
                        KernelBurndownReport.Serialize(
                            KernelBurndownReport.Build(bootScenario, providerOwnsChain)
                        ),
                        "application/json"
                    )
            );
        }

        // Media is mapped after integrations and before the profile's endpoints.
        app.MapIxrovikMedia();
        if (profile != null)
            profile.MapEndpoints(app, context);
        // E2E routes are mapped last of all.
        if (testSupportEnabled)
            // The browser composition: E2E routes.
            testSupport!.MapRoutes(app, context);
        return app;
    }

    /// <summary>
    /// IXROVIK_TESTSUPPORT=1 composes the E2E suite's test-only services and routes into exactly the
    /// executable that carries the profile's test-support seam, and only there in the Development
    /// environment: a published executable that accidentally carries the variable is refused, never
    /// trusted not to act on it.
    /// </summary>
    internal static void RefuseTestSupportOutsideItsBounds(
        bool enabled,
        bool carried,
        string environmentName
    )
    {
        // With the variable off, carrying a seam is allowed; it is simply never composed.
        if (!enabled)
            return;
        if (!carried)
        {
            throw new HostCoreBootRefusedException(
                "IXROVIK_TESTSUPPORT=1 asks for the E2E suite's test support, but this executable "
                    + "carries none."
            );
        }
        // Environment names compare case-insensitively, so "development" passes.
        if (
            !string.Equals(environmentName, Environments.Development, StringComparison.OrdinalIgnoreCase)
        )
        {
            throw new HostCoreBootRefusedException(
                $"IXROVIK_TESTSUPPORT=1 composes the E2E suite's test support only in the "
                    + $"{Environments.Development} environment; "
                    + $"this host runs in '{environmentName}'."
            );
        }
    }

    /// <summary>
    /// Selects each integration's fixture whose scenario is the active one; a fixture scenario
    /// booted without test support enabled is refused.
    /// </summary>
    internal static IReadOnlyDictionary<IContentIntegrationModule, IContentIntegrationFixture> SelectedFixtures(
        IReadOnlyList<IContentIntegrationModule> modules,
        IReadOnlyDictionary<IContentIntegrationModule, IContentIntegrationTestSupport> testSupport,
        HostBootContext context
    )
    {
        var fixtures = new Dictionary<IContentIntegrationModule, IContentIntegrationFixture>();
        foreach (var module in modules)
        {
            // A module with no test support has no fixture to select.
            if (!testSupport.TryGetValue(module, out var support))
                continue;
            var fixture = support.Fixture;
            // A null scenario never equals a fixture scenario, so no fixture is selected then.
            if (fixture == null || !string.Equals(context.Scenario, fixture.Scenario, StringComparison.OrdinalIgnoreCase))
                continue;
            // Only a matching fixture triggers this refusal; other scenarios pass without test
            // support.
            if (!context.TestSupportEnabled)
            {
                throw new HostCoreBootRefusedException(
                    $"Scenario '{fixture.Scenario}' composes recorded content and in-memory gateway doubles in place of a "
                        + $"live {module.Name} space. It is a test fixture, never a deployment, so it only starts with "
                        + "IXROVIK_TESTSUPPORT=1."
                );
            }
            fixtures[module] = fixture;
        }
        return fixtures;
    }

    /// <summary>
    /// A name denotes an integration, so one executable cannot compose two under it: a boot that lists
    /// two of a name is refused before anything is composed.
    /// </summary>
    internal static void RefuseTwoModulesOfOneName(
        IReadOnlyList<IContentIntegrationModule> modules
    )
    {
        ArgumentNullException.ThrowIfNull(modules);
        // Ordinal comparison: "Contentful" and "contentful" count as two names.
        var duplicate = modules.GroupBy(module => module.Name, StringComparer.Ordinal).FirstOrDefault(group =>
            group.Count() > 1);
        if (duplicate != null)
            throw new ArgumentException(
                $"The executable lists {duplicate.Count()} content integration modules named '{duplicate.Key}'; "
                    + "each integration is composed once.",
                nameof(modules)
            );
    }

    /// <summary>
    /// Pairs each integration's test support with its module by name. A test support that names no
    /// listed module, or two supports for one module, is a boot mistake and is refused.
    /// </summary>
    internal static IReadOnlyDictionary<IContentIntegrationModule, IContentIntegrationTestSupport> TestSupportByModule(
        IReadOnlyList<IContentIntegrationModule> modules,
        IReadOnlyList<IContentIntegrationTestSupport> testSupport
    )
    {
        ArgumentNullException.ThrowIfNull(testSupport);
        var pairs = new Dictionary<IContentIntegrationModule, IContentIntegrationTestSupport>();
        foreach (var support in testSupport)
        {
            // SingleOrDefault is safe here because duplicate module names were refused earlier.
            var module =
                modules.SingleOrDefault(candidate =>
                    string.Equals(candidate.Name, support.Integration, StringComparison.Ordinal)
                )
                ?? throw new ArgumentException(
                    $"Test support for '{support.Integration}' names no module this executable lists.",
                    nameof(testSupport)
                );
            // A second support naming the same module fails TryAdd and is refused.
            if (!pairs.TryAdd(module, support))
                throw new ArgumentException($"Module '{module.Name}' has two test supports.", nameof(testSupport));
        }
        return pairs;
    }

    internal static string? ResolveScenario(
        string? configured,
        string? environmentVariable,
        bool hostCore
    )
    {
        // An empty configured value is not null, so it shadows the variable; e.g. "" and "Hybrid"
        // resolve to "" and then default only in host-core.
        var resolved = configured ?? environmentVariable;
        return string.IsNullOrWhiteSpace(resolved) && hostCore ? HostCoreDefaultScenario : resolved;
    }

    /// <summary>
    /// Adds the scenario overlay ahead of the first environment-variable or command-line source,
    /// so those still override it.
    /// </summary>
    internal static void AddScenarioOverlay(
        Microsoft.Extensions.Configuration.IConfigurationBuilder configuration,
        string overlayFileName
    )
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Microsoft
            .Extensions.Configuration.JsonConfigurationExtensions.AddJsonFile(
                configuration,
                overlayFileName,
                optional: false,
                reloadOnChange: true
            );
        var sources = configuration.Sources;
        // AddJsonFile appends, so the overlay is the last source and is moved back from there.
        var overlay = sources[sources.Count - 1];
        sources.RemoveAt(sources.Count - 1);
        // Example: sources [json, json.Dev, env, cmd] gives [json, json.Dev, overlay, env, cmd].
        sources.Insert(FirstExternalSourceIndex(sources), overlay);
    }

    private static int FirstExternalSourceIndex(
        IList<Microsoft.Extensions.Configuration.IConfigurationSource> sources
    )
    {
        for (var index = 0; index < sources.Count; index++)
        {
            var source = sources[index];
            if (
                source
                    is Microsoft
                        .Extensions.Configuration.EnvironmentVariables.EnvironmentVariablesConfigurationSource
                    or Microsoft
                        .Extensions.Configuration.CommandLine.CommandLineConfigurationSource
            )
            {
                return index;
            }
        }
        // With no environment or command-line source the overlay stays last.
        return sources.Count;
    }
}

/// <summary>
/// When <c>Ixrovik:Https:RedirectPlainHttp</c> is on and <c>Urls</c> is a single loopback
/// <c>https://</c> URL, the HTTPS port also answers plain HTTP requests with a redirect to the
/// same path over HTTPS; TLS connections pass through unchanged.
/// </summary>
internal static class PlainHttpRedirect
{
    internal const string ConfigurationKey = "Ixrovik:Https:RedirectPlainHttp";

    public static bool TryConfigure(WebApplicationBuilder builder)
    {
        // Off unless the key is set true.
        if (!builder.Configuration.GetValue<bool>(ConfigurationKey, false))
            return false;

        var urls = builder.Configuration["urls"];
        // Several URLs, non-HTTPS or non-loopback addresses leave the Urls binding untouched.
        if (
            string.IsNullOrWhiteSpace(urls)
            || urls.Contains(';')
            || !Uri.TryCreate(urls, UriKind.Absolute, out var parsed)
            || !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !parsed.IsLoopback
        )
            return false;

        var port = parsed.Port;
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.ListenLocalhost(port, listen =>
            {
                listen.Use(next => connection => SniffAsync(connection, next, port));
                // The sniffer is added before TLS so it sees the raw first bytes.
                listen.UseHttps();
            });
        });
        // Clears Urls so Kestrel does not also bind the same port from that setting.
        builder.WebHost.UseUrls(Array.Empty<string>());
        return true;
    }

    private static async Task SniffAsync(ConnectionContext connection, ConnectionDelegate next, int httpsPort)
    {
        var input = connection.Transport.Input;
        var result = await input.ReadAsync();
        var buffer = result.Buffer;
        // An empty read means the peer closed; the connection ends without a response.
        if (buffer.IsEmpty)
        {
            input.AdvanceTo(buffer.End);
            return;
        }

        // A TLS handshake record starts with content type 22; anything else is plain HTTP.
        if (buffer.FirstSpan[0] == 22)
        {
            // Consumes nothing, so TLS reads the handshake byte again from the start.
            input.AdvanceTo(buffer.Start, buffer.Start);
            await next(connection);
            return;
        }

        var target = "/";
        while (true)
        {
            var reader = new SequenceReader<byte>(buffer);
            // Only the first line is needed; the target is its second space-separated field.
            if (reader.TryReadTo(out ReadOnlySequence<byte> requestLine, (byte)'\n', advancePastDelimiter: true))
            {
                var parts = Encoding.ASCII.GetString(requestLine).TrimEnd('\r').Split(' ');
                // Targets not starting with '/' (absolute forms, garbage) fall back to "/".
                if (parts.Length >= 2 && parts[1].StartsWith('/'))
                    target = parts[1];
                break;
            }
            // Stops after 8192 bytes with no newline, capping how much is buffered.
            if (result.IsCompleted || buffer.Length > 8192)
                break;
            // Marks everything examined so the next read waits for more bytes.
            input.AdvanceTo(buffer.Start, buffer.End);
            result = await input.ReadAsync();
            buffer = result.Buffer;
        }
        input.AdvanceTo(buffer.End);

        var response =
            "HTTP/1.1 307 Temporary Redirect\r\n"
            + $"Location: https://localhost:{httpsPort}{target}\r\n"
            + "Content-Length: 0\r\nConnection: close\r\n\r\n";
        // The 307 keeps the method; the host is always localhost, whatever the request named.
        await connection.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes(response));
        await connection.Transport.Output.CompleteAsync();
    }
}
