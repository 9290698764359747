using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixrovik.PublicSites;
using Ixrovik.Users;
using Ixrovik.Hosting;
using Ixrovik.Sites;
using Ixrovik.Server.ProjectionRetirement;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.Host;

/// <summary>
/// HostCore's seam composition (the counterpart of
/// <see cref="HostCoreContentSeamComposition.AddIxrovikHostCoreContentSeams"/>):
/// the platform defaults a contract-store-only host needs so host pages,
/// datasource resolution and identity integration resolve without the kernel's
/// engines — <see cref="LoggerTraceLog"/> (diagnostics over the host's own
/// logger), the SMTP mail sender when configured, the editor-engine seams
/// (<see cref="UnavailableEditorItemLoader"/>, the fallback provider), the
/// site catalog over the host configuration
/// (<see cref="HostCoreSites"/>), and the runtime-backed authorization and
/// identity seams — the principal-backed <see cref="RuntimeContentAccess"/> is
/// the subject resolver and the acting-context switcher.
/// </summary>
/// <remarks>
/// HOST DEVIATION: kernel-platform defaults (HostCore does not compose the kernel body). HOST DEVIATION: the account-surface <see cref="RuntimeContentAccess"/>
/// seam over the principal runtime.
/// </remarks>
public static class HostCoreSeamComposition
{
    /// <summary>Conventional section path binding the host settings.</summary>
    public const string DefaultSettingsSection = "Ixrovik:Settings";

    /// <summary>
    /// Composes the host's default platform implementations (stable
    /// registrations, so options-bound replacements composed later take
    /// precedence). The site catalog composes over the configuration as read now; a host rebinding the sites at runtime
    /// composes its own catalog afterwards.
    /// </summary>
    public static WebApplicationBuilder AddIxrovikHostCoreSeams(
        this WebApplicationBuilder builder,
        string settingsSection = DefaultSettingsSection)
    {
        // HostSettings.Current and HostMail.Sender below are process-wide statics, so a second
        // call in the same process overwrites them.
        ArgumentNullException.ThrowIfNull(builder);

        var services = builder.Services;

        // Ambient host settings over the configuration section. Set at
        // composition time, before first use.
        HostSettings.Current = new ConfigurationHostSettings(builder.Configuration, settingsSection);

        // Ambient mail backend: the SMTP backend when SMTP settings are
        // configured, otherwise keep the inert default unconfigured.
        // Set at composition time, before first use.
        var smtp = SmtpMailSettings.FromConfiguration(builder.Configuration);
        // Without SMTP settings the sender is left untouched, so whatever default or earlier value
        // it holds stays in place.
        if (smtp is not null)
        {
            HostMail.Sender = new SmtpMailSender(smtp);
        }

        // Contract-store-only diagnostics over the host's own logger.
        services.Replace(ServiceDescriptor.Singleton<ITraceLog, LoggerTraceLog>());

        // Published paths: a seam over the host renderer's published-path
        // primitives replaces the kernel-only path builder.
        services.Replace(ServiceDescriptor.Transient<IPublishedPathBuilder, RenderingHostRoutePublishedPathBuilder>());

        // Editor access — an inert item loader: the host's content-mutation
        // surface is excluded from boot, so nothing here constructs facts.
        services.Replace(ServiceDescriptor.Singleton<IEditorItemLoader, UnavailableEditorItemLoader>());

        // Fallback — the editor's datasource fallback seam; the host reads content
        // through contract stores and uses no fallback resolution, so an inert seam
        // replaces the kernel FallbackProvider engine.
        services.Replace(ServiceDescriptor.Transient<IFallbackProvider, NoFallbackProvider>());

        // Site catalog — the fixed "website" root plus the configured sites,
        // taken up front. The seam supplies no bridge.
        SiteDescriptor[] sites = [.. HostCoreSites.Defaults(), .. HostCoreSites.FromConfiguration(builder.Configuration)];
        // The array is built once here from configuration as read now; later configuration reloads
        // do not change the catalog.
        services.Replace(ServiceDescriptor.Singleton<ISiteCatalog>(_ => new ConfigSiteCatalog(sites)));

        // Acting context — the runtime user lookup and the account-surface
        // authorization. TryAdd, so a RuntimeContentAccess registered earlier
        // wins. The same instance resolves both IContentSubjectResolver and
        // IActingContextSwitcher.
        services.TryAddSingleton(sp => new RuntimeContentAccess(
            sp.GetRequiredService<IUserDirectory>(),
            sp.GetRequiredService<IOptions<RuntimeSecurityOptions>>(),
            sp.GetRequiredService<ILogger<RuntimeContentAccess>>()));
        // Both interfaces forward to the one RuntimeContentAccess singleton, so subject resolution
        // and context switching share its state.
        services.Replace(ServiceDescriptor.Singleton<IContentSubjectResolver>(sp => sp.GetRequiredService<RuntimeContentAccess>()));
        services.Replace(ServiceDescriptor.Singleton<IActingContextSwitcher>(sp => sp.GetRequiredService<RuntimeContentAccess>()));

        // Projection gateway — HostCore is projection-free, so the inert
        // gateway is substituted; a host seeding projections replaces it.
        services.Replace(ServiceDescriptor.Singleton<IProjectionItemGateway, UnavailableProjectionItemGateway>());

        // TryAddEnumerable stops duplicates if the seams are composed more than once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, HostCoreSeamsInit>());

        return builder;
    }
}
