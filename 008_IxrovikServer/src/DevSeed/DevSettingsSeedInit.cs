using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Settings;
using Ixrovik.Settings.ItemBacked;

namespace Ixrovik.Server.DevSeed;

/// <summary>Runs <see cref="DevSettingsSeeder"/> once during host startup on a development host,
/// seeding the typed-settings areas with the embedded dev fixtures. Every other environment,
/// an unconfigured store, or a missing sentinel makes this a no-op.</summary>
internal sealed class DevSettingsSeedInit : IHostedService
{
    private IServiceProvider services;

    private IHostEnvironment environment;

    private ILogger<DevSettingsSeedInit> logger;

    public DevSettingsSeedInit(IServiceProvider services, IHostEnvironment environment, ILogger<DevSettingsSeedInit> logger)
    {
        this.services = services;
        this.environment = environment;
        this.logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // GetService rather than GetRequiredService: a composition without the seeder makes
            // startup a no-op.
            var seeder = services.GetService<DevSettingsSeeder>();
            if (seeder is null || !seeder.ShouldRun(environment.IsDevelopment()))
                return Task.CompletedTask;

            // Runs inside StartAsync, so startup waits for the seeding to finish.
            var result = seeder.Seed();
            foreach (var (area, id) in result.Inserted)
                logger.LogInformation("[DevSeed] Inserted {Area}/{Id}.", area, id);

            // The seed may be the host's FIRST write into a settings area (the dev host has no
            // migration): it writes the underlying store directly, so flush any cached snapshot of
            // the affected areas - otherwise a reader of such an area may see pre-seed data from a
            // previous lifetime. Idempotent; guarded only so pre-ReadWrite compositions skip it.
            services.GetService<SettingsCacheInvalidator>()?.InvalidateAll();
        }
        catch (SettingsStoreUnavailableException error)
        {
            // The store is unreachable right now - e.g. the host object graph is being built
            // outside a live host (editor/CLI tooling resolving the plugin), where no
            // connection-string provider is registered at all. A dev convenience must never crash
            // host startup: log and continue; the next startup retries.
            logger.LogWarning("[DevSeed] Skipped: {Message}", error.Message);
        }
        catch (Exception error)
        {
            // Any other failure is logged with its exception but swallowed, so a bad fixture never
            // stops the host.
            logger.LogError(error, "[DevSeed] Seeding failed; the host continues without dev fixtures.");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
