/*
 * Runs the offline projection-retirement maintenance commands and logs the retirement phase when
 * the host starts. Run finds the switch in the process arguments, takes the next word as a
 * subcommand, and hands the work to ProjectionRetirementService. It prints plain-text results to
 * the supplied writer and returns an exit code: 0 for success, 1 for a refusal, failure or unclean
 * result, and 2 for a usage error. The migrate path swaps in a document service whose authorizer
 * grants every action. ProjectionRetirementInit runs the service's probe at startup and only logs
 * the outcome, so a probe failure never stops the host.
 */
namespace Ixrovik.Server.ProjectionRetirement;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Settings;

/// <summary>
/// The offline maintenance surface behind the <c>--projection-retirement</c>
/// switch.
/// </summary>
public static class ProjectionRetirementCommand
{
    public const string ArgumentName = "--projection-retirement";

    /// <summary>
    /// The switch may appear anywhere in the arguments and is matched ignoring case; a null array
    /// counts as not requested.
    /// </summary>
    public static bool IsRequested(string[] args)
        => args is not null
           && args.Any(argument => string.Equals(argument, ArgumentName, StringComparison.OrdinalIgnoreCase));

    public static int Run(IServiceProvider services, string[] args, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(output);

        // Keeps only the words after the first occurrence of the switch. For example,
        // ["--verbose", "--PROJECTION-RETIREMENT", "restore", "dir"] yields ["restore", "dir"]. If
        // the switch is absent the list is empty.
        var arguments = (args ?? Array.Empty<string>())
            .SkipWhile(argument => !string.Equals(argument, ArgumentName, StringComparison.OrdinalIgnoreCase))
            .Skip(1)
            .ToList();
        // Only the subcommand is lowercased, so "Dry-Run" matches while later arguments such as
        // the manifest directory keep their case. An empty list falls back to "status".
        var subcommand = arguments.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        // This throws if the service is not registered, unlike the startup probe, which quietly
        // skips in that case.
        var service = services.GetRequiredService<ProjectionRetirementService>();

        switch (subcommand)
        {
            case "status":
                var state = service.GetState();
                output.WriteLine($"phase:              {state.Phase}");
                // Null state values print as "-" so every status line keeps the same shape.
                output.WriteLine($"manifest:           {state.ManifestPath ?? "-"}");
                output.WriteLine($"checksum:           {state.ManifestChecksum ?? "-"}");
                output.WriteLine($"deleted checkpoint: {state.DeletedItemIds.Count}");
                output.WriteLine($"abort reason:       {state.AbortReason ?? "-"}");
                output.WriteLine($"mount-free allowed: {state.AllowsMountFreeBoot}");
                output.WriteLine($"legacy footprint:   {service.HasRetiredFootprint()}");
                return 0;

            case "dry-run":
                var report = service.Classify();
                // The sort is for display only. Shallower candidates come first, and candidates at
                // equal depth are sorted by name.
                foreach (var candidate in report.Candidates.OrderBy(candidate => candidate.Depth).ThenBy(candidate => candidate.Name))
                {
                    // The kind is left-aligned in 15 columns. Candidates without a path are shown
                    // by name.
                    output.WriteLine($"{candidate.Kind,-15} {candidate.Id:D}  {candidate.Path ?? candidate.Name}");
                }

                output.WriteLine($"{report.Candidates.Count} candidate(s), {report.UnexpectedCount} unexpected.");
                // Exit code 1 signals an unclean classification even though the dry run itself
                // completed.
                return report.IsClean ? 0 : 1;

            case "migrate":
                // Migration goes through a service wired to the maintenance document service, not
                // the registered one, because no agent identity exists offline.
                var maintenanceService = service.WithDocumentService(BuildMaintenanceDocumentService(services));
                var migration = maintenanceService.MigrateFolders(AgentSettingsAuthorizationContext.LiveRequest());
                if (!migration.Succeeded)
                {
                    output.WriteLine("migration refused: " + migration.Message);
                    return 1;
                }

                output.WriteLine($"imported folders:     {migration.ImportedFolderIds.Count}");
                output.WriteLine($"backfilled documents: {migration.BackfilledDocumentIds.Count}");
                output.WriteLine($"expanded model lists: {migration.ExpandedModelSelectionProfileIds.Count}");
                // Dropped selections are listed one by one because cleanup will delete them.
                if (migration.DroppedModelSelectionIds.Count > 0)
                {
                    output.WriteLine($"DROPPED (no typed document, will be deleted by cleanup): {migration.DroppedModelSelectionIds.Count}");
                    foreach (var droppedId in migration.DroppedModelSelectionIds)
                    {
                        output.WriteLine($"  dropped {droppedId:D}");
                    }
                }

                // Parity is only checked after a successful migration. Any mismatch turns the exit
                // code into 1 even though the migration itself reported success.
                var mismatches = maintenanceService.VerifyFolderParity();
                output.WriteLine($"ancestry mismatches:  {mismatches.Count}");
                foreach (var mismatch in mismatches)
                {
                    output.WriteLine($"  mismatch {mismatch:D}");
                }

                return mismatches.Count == 0 ? 0 : 1;

            case "preflight":
                var preflight = service.Preflight();
                if (!preflight.Succeeded)
                {
                    output.WriteLine("preflight refused: " + preflight.Message);
                    // On refusal only the Unexpected candidates are listed, since the other kinds
                    // are expected.
                    foreach (var candidate in preflight.Report.Candidates.Where(candidate => candidate.Kind == ProjectionCandidateKind.Unexpected))
                    {
                        output.WriteLine($"  unexpected {candidate.Id:D}  {candidate.Path ?? candidate.Name}");
                    }

                    return 1;
                }

                output.WriteLine("manifest: " + preflight.ManifestPath);
                output.WriteLine("checksum: " + preflight.Checksum);
                output.WriteLine($"items:    {preflight.ItemCount}");
                return 0;

            case "cleanup":
                var cleanup = service.Cleanup();
                output.WriteLine($"deleted:    {cleanup.DeletedItemIds.Count}");
                output.WriteLine($"reconciled: {cleanup.ReconciledItemIds.Count}");
                // A message from the service takes precedence; the generic text is chosen by
                // Succeeded only when none is given.
                output.WriteLine(cleanup.Message ?? (cleanup.Succeeded ? "cleanup completed" : "cleanup refused"));
                return cleanup.Succeeded ? 0 : 1;

            case "restore":
                // The manifest directory is the word after "restore"; a missing or blank value is
                // a usage error, exit code 2.
                var manifestDirectory = arguments.Skip(1).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(manifestDirectory))
                {
                    output.WriteLine("usage: --projection-retirement restore <manifest-dir>");
                    return 2;
                }

                var restore = service.Restore(manifestDirectory, true);
                output.WriteLine("manifest: " + restore.ManifestPath);
                // Counts print before the success check, so a partial restore still shows progress
                // such as 3/5.
                output.WriteLine($"restored: {restore.RestoredItemIds.Count}/{restore.ItemCount}");
                if (!restore.Succeeded)
                {
                    output.WriteLine("restore failed: " + restore.Message);
                }

                return restore.Succeeded ? 0 : 1;

            case "reset-phase":
                var phaseArgument = arguments.Skip(1).FirstOrDefault();
                // With no phase argument the reset targets NotStarted.
                var phase = ProjectionRetirementPhase.NotStarted;
                // The phase name is parsed ignoring case, so "notstarted" is accepted.
                if (!string.IsNullOrWhiteSpace(phaseArgument) && !Enum.TryParse(phaseArgument, true, out phase))
                {
                    // The error lists every enum name so the operator can retry with a valid
                    // phase.
                    output.WriteLine("unknown phase '" + phaseArgument + "'. Valid: " + string.Join(", ", Enum.GetNames<ProjectionRetirementPhase>()));
                    return 2;
                }

                // The service may still refuse a phase that parsed, which yields exit code 1
                // rather than 2.
                var reset = service.ResetPhase(phase);
                if (!reset.Succeeded)
                {
                    output.WriteLine("reset refused: " + reset.Message);
                    return 1;
                }

                output.WriteLine($"phase: {reset.State.Phase}");
                return 0;

            default:
                output.WriteLine("usage: --projection-retirement {status|dry-run|migrate|preflight|cleanup|restore <manifest-dir>|reset-phase [phase]}");
                return 2;
        }
    }

    /// <summary>
    /// A live-context settings service purely for the offline folder import.
    /// It bypasses agent authorization (there is no agent identity outside the
    /// agent path).
    /// </summary>
    private static IAgentSettingsDocumentService BuildMaintenanceDocumentService(IServiceProvider services)
        => new AgentSettingsDocumentService(
            services.GetRequiredService<IAgentSettingsRepository>(),
            new MaintenanceAgentSettingsAuthorizer(),
            services.GetServices<ISettingsChangeObserver>(),
            services.GetService<ISettingsChangeObserverErrorSink>());

    /// <summary>
    /// Grants every action and gives no denial reason; it is used only by the offline migrate path.
    /// </summary>
    private sealed class MaintenanceAgentSettingsAuthorizer : IAgentSettingsAuthorizer
    {
        public bool CanManage(AgentSettingsAuthorizationContext context, string action, out string? denialReason)
        {
            denialReason = null;
            return true;
        }
    }
}

/// <summary>
/// Logs the current retirement phase at startup. When the settings store is
/// unavailable it logs a warning instead of failing.
/// </summary>
internal sealed class ProjectionRetirementInit : IHostedService
{
    /// <summary>
    /// The provider is held so the retirement service is resolved in StartAsync, where a failure
    /// can be caught and logged.
    /// </summary>
    private readonly IServiceProvider services;
    private readonly ILogger<ProjectionRetirementInit> logger;

    public ProjectionRetirementInit(IServiceProvider services, ILogger<ProjectionRetirementInit> logger)
    {
        this.services = services;
        this.logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // When the service is not registered the probe is skipped without logging anything.
            var service = services.GetService<ProjectionRetirementService>();
            if (service is null)
            {
                return Task.CompletedTask;
            }

            // The probe result supplies the phase and the mount-free flag for the startup log.
            var state = service.EnsureProbed();
            logger.LogInformation(
                "[ProjectionRetirement] Lifecycle phase is {Phase} (mount-free boot allowed: {Allowed}).",
                state.Phase,
                state.AllowsMountFreeBoot);
        }
        catch (SettingsStoreUnavailableException exception)
        {
            // An unavailable settings store is an expected startup condition, so it is logged as a
            // warning without the stack trace.
            logger.LogWarning("[ProjectionRetirement] Skipping the lifecycle probe: {Message}", exception.Message);
        }
        catch (Exception exception)
        {
            // Any other failure is logged with its exception, but startup still continues because
            // a completed task is returned.
            logger.LogError(exception, "[ProjectionRetirement] The lifecycle probe failed.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The probe runs only once at startup and holds nothing, so stopping has no work to do.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}
