using System;
using System.Linq;
using Ixrovik.UrlProviders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrovik.PersonPreview;

/// <summary>
/// Composition for the per-person preview's authority, holder and
/// gateway: the adopting process's one registration route.
///
/// <para>A process adopts this by supplying its options, connection
/// string and logger and NOTHING else.</para>
///
/// <para>Every registration is a singleton factory, so nothing is
/// built before its first use.</para>
/// </summary>
public static class PreviewAuthorityComposition
{
    /// <summary>Registers the authority, holder and gateway.</summary>
    /// <param name="services">The adopting process.</param>
    /// <param name="options">The adopter's preview options.</param>
    /// <param name="connectionString">
    /// The content-store connection the preview's own tables live under,
    /// resolved when the store is first used.
    /// </param>
    /// <param name="logger">The process's logger for journal faults.</param>
    public static IServiceCollection AddPreviewAuthority(
        this IServiceCollection services,
        PreviewOptions options,
        Func<IServiceProvider, string> connectionString,
        Func<IServiceProvider, Microsoft.Extensions.Logging.ILogger<PreviewTicketService>> logger)
    {
        // Checked here because the lambda below would capture a null and fail only at first
        // resolution.
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        return services.AddPreviewAuthority(_ => options, connectionString, logger);
    }

    /// <summary>
    /// The options-factory form: what a configuration-bound process
    /// registers, the options being read once when the singleton is
    /// first resolved.
    /// </summary>
    public static IServiceCollection AddPreviewAuthority(
        this IServiceCollection services,
        Func<IServiceProvider, PreviewOptions> options,
        Func<IServiceProvider, string> connectionString,
        Func<IServiceProvider, Microsoft.Extensions.Logging.ILogger<PreviewTicketService>> logger)
    {
        if (services is null)
            throw new ArgumentNullException(nameof(services));
        if (options is null)
            throw new ArgumentNullException(nameof(options));
        if (connectionString is null)
            throw new ArgumentNullException(nameof(connectionString));
        if (logger is null)
            throw new ArgumentNullException(nameof(logger));

        // TryAdd keeps any registration already present, so a process that registered its own
        // options or store keeps it.
        services.TryAddSingleton(provider =>
            options(provider)
            ?? throw new InvalidOperationException(
                "The preview options factory returned null."));

        // TimeProvider is optional; a null one is handed on to the throttle as is.
        services.TryAddSingleton(provider =>
            new PreviewThrottle(provider.GetService<TimeProvider>()));

        // The connection string factory runs only when the store is first resolved.
        services.TryAddSingleton<IPreviewTicketStore>(provider =>
            new SqlPreviewTicketStore(connectionString(provider)));
        services.TryAddSingleton(provider =>
        {
            // Without a rendering host registry no ticket service is built and the singleton
            // resolves to null.
            IRenderingHostRegistry registry =
                provider.GetService<IRenderingHostRegistry>();
            if (registry is null)
                return null;

            return new PreviewTicketService(
                provider.GetRequiredService<IPreviewTicketStore>(),
                registry,
                () => provider.GetService<Ixrovik.Content.Contracts.IContentStores>(),
                () => provider.GetService<Ixrovik.Content.Contracts.IContentExtensions>(),
                TheSubjectValidator(provider),
                provider.GetRequiredService<IPreviewEditSessions>(),
                provider.GetRequiredService<PreviewThrottle>(),
                provider.GetRequiredService<PreviewOptions>(),
                logger(provider),
                provider.GetService<TimeProvider>(),
                provider.GetService<IPreviewReviewGuests>());
        });
        return services;
    }

    private static IPreviewSubjectValidator TheSubjectValidator(
        IServiceProvider services)
    {
        // The host's one validator. A second is a configuration
        // error: the mint names exactly one validator.
        var validators = services.GetServices<IPreviewSubjectValidator>().ToList();
        // Zero validators is refused as well as two or more; the message lists every registered
        // type to help locate the duplicate.
        if (validators.Count != 1)
            throw new InvalidOperationException(
                $"The per-person preview runs over exactly one " +
                $"{nameof(IPreviewSubjectValidator)} (the host's); " +
                $"{validators.Count} are registered: " +
                string.Join(", ", validators.Select(validator => validator.GetType().FullName)) +
                ".");

        return validators[0];
    }
}
