using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Changes;
using Ixrovik.DependencyInjection;
using Ixrovik.Globalization;
using Ixrovik.Hosting;
using Ixrovik.Security;
using Ixrovik.Sites;
using Ixrovik.Users;

namespace Ixrovik.Server.Host;

/// <summary>
/// Documents the ambient-source installation timeline for host-core content routes.
/// <para>
/// Ambient sources are static singletons. That is intentional in the current
/// RenderingHost architecture: the host serves one content
/// namespace per process, while site descriptors retain their own host,
/// database and root state.
/// </para>
/// <para>
/// For HostCore seam hosts, this hosted service installs the composed site
/// catalog as AmbientSites and logs which ambient sources, identity
/// integration and platform seams are in place.
/// </para>
/// <para>
/// HostCoreSeamsInit runs in StartingAsync rather than StartAsync, so ordinary
/// hosted services observe the installed ambient sources during their
/// StartAsync phase.
/// </para>
/// </summary>
internal sealed class HostCoreSeamsInit : IHostedLifecycleService
{
    private readonly IServiceProvider _services;

    /// <summary>
    /// Services is required; null throws at construction.
    /// </summary>
    public HostCoreSeamsInit(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>
    /// Runs in StartingAsync so AmbientSites.Catalog is set before any hosted service's StartAsync
    /// reads it.
    /// </summary>
    public Task StartingAsync(CancellationToken cancellationToken)
    {
        // Resolving the catalog here builds it from the sites captured at composition.
        AmbientSites.Catalog = _services.GetRequiredService<ISiteCatalog>();

        // The language source is reported as found; this service installs none.
        _services.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Server")
            .LogInformation(
                "Ambient sources: site={Site}; language={Language}",
                AmbientSites.Catalog.GetType().Name,
                AmbientLanguage.Source?.GetType().Name ?? "none");
        // Mirror reports the bridge type or "none"; provider only says whether an effective source
        // exists.
        _services.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Server")
            .LogInformation(
                "Identity integration: mirror={Mirror}; provider={Provider}",
                AmbientUserContext.Bridge?.GetType().Name ?? "none",
                AmbientUserContext.HasEffectiveSource ? "installed" : "none");

        // Platform seams — settings, system scope, event suppression, the
        // locator fallback and mail.
        _services.GetRequiredService<ILoggerFactory>().CreateLogger("Ixrovik.Server").LogInformation(
            "Platform seams: settings={Settings}; systemScope={SystemScope}; eventSuppression={EventSuppression}; locatorFallback={LocatorFallback}; mail={Mail}",
            HostSettings.Current.GetType().Name,
            SystemContentScope.Provider is null ? "none" : "installed",
            ContentEventSuppression.Provider is null ? "none" : "installed",
            ServiceLocator.Fallback is null ? "none" : "installed",
            HostMail.Sender is SmtpMailSender smtpSender ? smtpSender.Settings.ToString() : "none");
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
