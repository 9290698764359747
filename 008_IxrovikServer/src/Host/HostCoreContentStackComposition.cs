using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Content;
using Ixrovik.Server.Content.EditorItems;
using Ixrovik.Server.ProjectionRetirement;
using Ixrovik.Changes;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.Content.Layout;
using Ixrovik.Providers;

namespace Ixrovik.Server.Host;

/// <summary>
/// HostCore's content-stack orchestrator:
/// <see cref="AddIxrovikHostCoreContentStack"/> composes the content seam
/// defaults (<see cref="HostCoreContentSeamComposition.AddIxrovikHostCoreContentSeams"/>)
/// and the boot check that refuses a host-core boot while the legacy
/// projection footprint still needs the transitional trees.
/// </summary>
/// <remarks>
/// HOST DEVIATION: content-path/editor kernels omitted; the content stack binds contract-backed stores instead.
/// </remarks>
public static class HostCoreContentStackComposition
{
    /// <summary>
    /// Composes HostCore's content-stack defaults — stable registrations, so a
    /// sibling's replacements compose later and win.
    /// </summary>
    public static WebApplicationBuilder AddIxrovikHostCoreContentStack(this WebApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // The seams compose first, then the boot check is added. TryAddEnumerable skips an
        // identical descriptor, so calling this twice still registers one
        // HostCoreContentStackInit.
        builder.Services.AddIxrovikHostCoreContentSeams();
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, HostCoreContentStackInit>());
        return builder;
    }
}

/// <summary>
/// Boot check for the content stack: probes the projection-retirement state and
/// refuses the boot unless that state allows a mount-free boot, then records
/// that the content stack is contract stores only.
/// </summary>
internal sealed class HostCoreContentStackInit : IHostedService
{
    /// <summary>
    /// The provider is kept so the retirement store and gateway resolve only at start, and an
    /// absent store is not a construction failure.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<HostCoreContentStackInit> _logger;

    public HostCoreContentStackInit(IServiceProvider services, ILogger<HostCoreContentStackInit> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Throws HostCoreBootRefusedException on a failed probe or a phase that disallows mount-free
    /// boot; a throw here stops host startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The projection-retirement probe is an explicit composition-time step:
        // while the legacy footprint still needs the transitional trees,
        // composition refuses.
        RefuseLegacyFootprint();
        _logger.LogInformation(
            "[Ixrovik.Server.Host] Content stack: contract stores only (no kernel composed, no catalog-served store, no dev store).");

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void RefuseLegacyFootprint()
    {
        // Defaults to NotRequired, so a missing or unconfigured retirement store means mount-free
        // boot and skips the probe.
        ProjectionRetirementState state = new() { Phase = ProjectionRetirementPhase.NotRequired };
        try
        {
            // GetService and not GetRequiredService, so hosts without the retirement store still
            // boot.
            ProjectionRetirementStateStore? store = _services.GetService<ProjectionRetirementStateStore>();
            if (store is { IsConfigured: true })
            {
                // The probe composes on THIS store — no registration dependency.
                state = ProjectionRetirementBootProbe.EnsureProbed(
                    store, _services.GetRequiredService<IProjectionItemGateway>(), _logger);
            }
        }
        catch (Exception exception)
        {
            // Any probe failure, including a missing IProjectionItemGateway, refuses boot; the
            // process does not carry on as if no legacy footprint existed.
            throw new HostCoreBootRefusedException(
                "the projection-retirement pre-mount probe failed; host-core cannot mount the transitional " +
                "Ixrovik trees as a fail-safe — run Ixrovik.Server.Host.Alpaca to diagnose", exception);
        }

        // This also applies to a state returned by a probe that succeeded: an unfinished phase
        // refuses boot.
        if (!state.AllowsMountFreeBoot)
        {
            throw new HostCoreBootRefusedException(
                $"projection-retirement phase {state.Phase}: the legacy projection footprint needs the transitional " +
                "Ixrovik trees, which only Ixrovik.Server.Host.Alpaca can mount — run its `--projection-retirement` " +
                "lifecycle to reach Completed, then return to host-core");
        }

        _logger.LogInformation(
            "[Ixrovik.Server.Host] Host-core boot: mount-free (projection-retirement phase {Phase}).", state.Phase);
    }
}
