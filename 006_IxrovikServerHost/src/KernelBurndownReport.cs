using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Host;

/// <summary>
/// Opt-in reading of the kernel burn-down. Both switches are plain environment
/// variables, so ordinary product and CI runs see no change at all; when set, the
/// first-touch trace is in the read model and is added before the process reads the
/// kernel-loaded baseline.
/// </summary>
internal static class KernelBurndownReport
{
    public const string OutputVariable = "IXROVIK_KERNEL_BURNDOWN_OUT";
    public const string TraceVariable = "IXROVIK_KERNEL_LOAD_TRACE";
    public const string FamiliesVariable = "IXROVIK_KERNEL_FAMILIES";

    /// <summary>
    /// Reports the kernel-loaded set one route at a time. Only the states
    /// integration fixture mounts this path, so no product route reads the set.
    /// </summary>
    public const string SnapshotPath = "/ixrovik/test/loaded-assemblies";

    /// <summary>
    /// Volatile because UseFamilies may swap the set while load events on other threads read it.
    /// </summary>
    private static volatile HostAssemblyFamilies _families = HostAssemblyFamilies.None;

    /// <summary>
    /// Keyed case-insensitively so the same assembly under different casing counts as one first
    /// touch.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FirstTouch> Touches
        = new(StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyList<string> _loadedBeforeTracing = Array.Empty<string>();
    private static Func<string?>? _requestPath;
    private static volatile string _phase = "boot";
    /// <summary>
    /// 0 or 1; set once through Interlocked so the load handler is never attached twice.
    /// </summary>
    private static int _tracing;

    /// <summary>
    /// Registers the kernel families before the host composes, so optional modules
    /// and login plugins the build did not include cannot satisfy the kernel load
    /// assertion. Families may be carried in the environment variable as
    /// ';'-separated entries, an entry ending in '.' being a prefix.
    /// </summary>
    public static void UseFamilies(HostAssemblyFamilies families)
    {
        // For example "Alpaca.;Alpaca.Core" yields the prefix "Alpaca." and the exact name
        // "Alpaca.Core"; blank and empty entries are dropped.
        var configured = (Environment.GetEnvironmentVariable(FamiliesVariable) ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A null argument leaves only the environment entries in force.
        families ??= HostAssemblyFamilies.None;
        // Replaces the whole set rather than adding to it, so a second call discards the first
        // call's arguments.
        _families = new HostAssemblyFamilies(
            families.Prefixes.Concat(configured.Where(entry => entry.EndsWith('.'))),
            families.Names.Concat(configured.Where(entry => !entry.EndsWith('.'))));
    }

    internal static bool IsKernelFamily(string name) => _families.Contains(name);

    /// <summary>
    /// Starts the first-touch trace. Subscribing changes the resolver for every
    /// route, so it attaches only when the switch is present; without it the
    /// report's trace fields stay empty and no load event is ever observed.
    /// </summary>
    public static void StartTracing()
    {
        // Only the exact value "1" enables tracing; "true" or "yes" do not.
        if (Environment.GetEnvironmentVariable(TraceVariable) != "1"
            || Interlocked.Exchange(ref _tracing, 1) == 1)
        {
            return;
        }

        // Capture before subscribing: assemblies loaded earlier are baseline,
        // not first touches, and an observed event predates the high-water loop.
        _loadedBeforeTracing = LoadedNames();
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
    }

    /// <summary>
    /// Later loads are credited to this phase; the value stays until the next call.
    /// </summary>
    public static void EnterPhase(string phase) => _phase = phase;

    /// <summary>
    /// The current request's route. Attribution only: with requests in flight
    /// concurrently a load is credited to whichever route is executing at the
    /// moment, and the warmup fixture drives the routes strictly sequentially.
    /// </summary>
    public static void AttributeRequests(Func<string?> requestPath) => _requestPath = requestPath;

    /// <summary>
    /// Always builds and logs the summary; the file is written only when the output variable names
    /// a path.
    /// </summary>
    public static void WriteIfRequested(string scenario, bool providerOwnsChain, ILogger logger)
    {
        var report = Build(scenario, providerOwnsChain);

        var path = Environment.GetEnvironmentVariable(OutputVariable);
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                // Creates the parent folder first so a path in a new folder can still be written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(path, Serialize(report));
            }
            catch (Exception exception)
            {
                // A failed write is logged and swallowed so the report never stops start-up.
                logger.LogWarning(exception, "[KernelBurndown] The burn-down report could not be written to {Path}.", path);
            }
        }

        logger.LogInformation(
            "[KernelBurndown] loaded={Loaded} integration={Integration} kernelLoaded={KernelLoaded} shipped={Shipped} providerFlag={Flag} tracing={Tracing} -> {Path}",
            report.LoadedCount, report.IntegrationAssemblies.Count, report.KernelLoaded,
            report.ShippedKernelFiles.Count, report.AlpacaProviderFlag, report.TracingEnabled,
            string.IsNullOrWhiteSpace(path) ? "(not written)" : path);

        foreach (var touch in report.FirstTouches)
        {
            logger.LogInformation(
                "[KernelBurndown] first touch: {Assembly} during {Phase}{Request}",
                touch.Assembly, touch.Phase, touch.RequestPath is null ? string.Empty : " " + touch.RequestPath);
        }
    }

    internal static string Serialize(Report report)
        => JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });

    internal static Report Build(string scenario, bool providerOwnsChain)
    {
        var loaded = LoadedNames();
        // Loaded assemblies in the kernel families; any one of them makes KernelLoaded true.
        var integration = loaded.Where(IsKernelFamily).ToList();

        return new Report(
            Scenario: scenario ?? "(default)",
            AlpacaProviderFlag: providerOwnsChain,
            GeneratedUtc: DateTimeOffset.UtcNow,
            LoadedCount: loaded.Count,
            IntegrationAssemblies: integration,
            LoadedAssemblies: loaded,
            KernelLoaded: integration.Count > 0,
            TracingEnabled: Volatile.Read(ref _tracing) == 1,
            LoadedBeforeTracing: _loadedBeforeTracing,
            // Ordered by when each assembly was first observed to load, which bounds
            // the phase in which it happened: the warmup fixture's routes run
            // strictly sequentially, so the phases that can contain a load are a
            // small, ordered set rather than a single snapshot.
            FirstTouches: Touches.Values.OrderBy(touch => touch.LoadedAtUtc).ToList(),
            // Every kernel-family assembly beside the host, tree-shaken or not, so
            // the burn-down can tell which modules are merely shipped.
            ShippedKernelFiles: ShippedKernelFiles());
    }

    /// <summary>
    /// Lists the top folder only; an I/O or access error gives an empty list instead of failing the
    /// report.
    /// </summary>
    private static List<string> ShippedKernelFiles()
    {
        try
        {
            return Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(name => name is not null && IsKernelFamily(Path.GetFileNameWithoutExtension(name)))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => name!)
                .ToList();
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Dynamic and unnamed assemblies are skipped, and names differing only in case count once,
    /// sorted case-insensitively.
    /// </summary>
    private static List<string> LoadedNames()
        => AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .Select(assembly => assembly.GetName().Name ?? string.Empty)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Runs on whichever thread loaded the assembly, so it reads only shared state that is volatile
    /// or concurrent.
    /// </summary>
    private static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
    {
        var name = args.LoadedAssembly.GetName().Name;
        // Loads outside the kernel families are ignored, keeping the trace to the assemblies being
        // burned down.
        if (string.IsNullOrEmpty(name) || !IsKernelFamily(name))
        {
            return;
        }

        // Stays null outside a request or when the route callback is missing or throws.
        string? path = null;
        try
        {
            path = _requestPath?.Invoke();
        }
        catch
        {
            // The trace never has a say in the work being traced.
        }

        // The stack is captured on each kernel-family load, and only the first per
        // assembly is kept; walking past this frame is what names the resolver chain
        // behind the pipeline segment that reaches for the assembly first.
        var stack = new StackTrace(skipFrames: 1, fNeedFileInfo: false).ToString();
        // TryAdd keeps the earliest touch; a later load of the same name is captured but
        // discarded.
        Touches.TryAdd(name, new FirstTouch(name, _phase, path, DateTimeOffset.UtcNow, stack));
    }

    /// <param name="LoadedAtUtc">
    /// When the assembly was first observed to load. The routes measured
    /// against this build run sequentially, so this interval bounds which
    /// measured section could have triggered the load.
    /// </param>
    internal sealed record FirstTouch(string Assembly, string Phase, string? RequestPath, DateTimeOffset LoadedAtUtc, string Stack);

    /// <summary>
    /// Serialized as indented JSON; these are the fields the burn-down file carries.
    /// </summary>
    internal sealed record Report(
        string Scenario,
        bool AlpacaProviderFlag,
        DateTimeOffset GeneratedUtc,
        int LoadedCount,
        IReadOnlyList<string> IntegrationAssemblies,
        IReadOnlyList<string> LoadedAssemblies,
        bool KernelLoaded,
        bool TracingEnabled,
        IReadOnlyList<string> LoadedBeforeTracing,
        IReadOnlyList<FirstTouch> FirstTouches,
        IReadOnlyList<string> ShippedKernelFiles);
}
