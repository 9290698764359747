/*
 * Runs as a hosted service when the host starts. Within its own DI scope it checks that migrations
 * can run, waits for the database within a configured budget, applies the upgrade, and then logs
 * the isolation report. An upgrade that fails or throws is only logged, so startup continues; a
 * missing connection string is what makes StartAsync throw. StopAsync does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Services;
using Ixrovik.Settings.Cutover;

namespace Ixrovik.Server.Startup;

/// <summary>
/// Applies database migrations at startup after waiting for the database,
/// then reports the database's READ_COMMITTED_SNAPSHOT setting.
/// </summary>
internal sealed class DatabaseMigrationInit : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DatabaseMigrationInit> _logger;

    public DatabaseMigrationInit(
        IServiceProvider services,
        IConfiguration configuration,
        ILogger<DatabaseMigrationInit> logger)
    {
        _services = services;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // One scope serves the wait, the upgrade and the isolation report, and it is disposed when
        // StartAsync returns.
        using var scope = _services.CreateScope();

        var migrations = scope.ServiceProvider.GetService<IDatabaseMigrationService>();
        // Without this service the method returns before the isolation report as well.
        if (migrations is null)
        {
            _logger.LogWarning("[Migrations] IDatabaseMigrationService is not registered; skipping the early schema upgrade.");
            return;
        }

        // The exception leaves StartAsync, so it reaches the host that is starting this service.
        if (string.IsNullOrWhiteSpace(IxrovikConnectionStringResolver.GetConnectionString()))
        {
            throw new InvalidOperationException(
                "[Migrations] The Ixrovik database connection is not configured; the runtime host requires its SQL database.");
        }

        // The wait runs before PerformUpgrade, and the cancellation token only applies to this
        // wait.
        await WaitForDatabaseAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);

        try
        {
            MigrationResult result = migrations.PerformUpgrade();
            if (result.Success)
            {
                _logger.LogInformation("[Migrations] Ixrovik database schema is current.");

                // Settings state is invalidated only when at least one migration actually ran.
                if (result.ExecutedMigrations is { Count: > 0 })
                {
                    scope.ServiceProvider.GetService<LiveSettingsBackendState>()?.Invalidate();
                }
            }
            else
            {
                _logger.LogWarning(
                    "[Migrations] Early schema upgrade did not complete: {Message}",
                    result.ErrorMessage);
            }
        }
        catch (Exception exception)
        {
            // Catches any exception, including one from the invalidation, so startup goes on.
            _logger.LogWarning(exception, "[Migrations] Early schema upgrade threw; the security bootstrap will retry.");
        }

        // Runs whether the upgrade succeeded, failed or threw.
        ReportIsolation(scope.ServiceProvider);
    }

    private Task WaitForDatabaseAsync(IServiceProvider provider, CancellationToken cancellationToken)
    {
        IDbConnectionFactory? probe = provider.GetService<IDbConnectionFactory>();
        TimeSpan wait = DatabaseStartupWait.Budget(_configuration);
        // Having no connection factory, or a budget of zero or less, skips the wait entirely.
        if (probe is null || wait <= TimeSpan.Zero)
        {
            return Task.CompletedTask;
        }

        return new DatabaseStartupWait(probe, _logger).WaitAsync(
            wait,
            provider.GetService<LiveSettingsBackendState>(),
            cancellationToken);
    }

    /// <summary>
    /// Opens a separate connection, and any failure, including one while opening it, is logged as a
    /// warning and never thrown.
    /// </summary>
    private void ReportIsolation(IServiceProvider provider)
    {
        IDbConnectionFactory? probe = provider.GetService<IDbConnectionFactory>();
        if (probe is null)
        {
            return;
        }

        try
        {
            using var connection = probe.CreateConnection();
            connection.Open();

            (bool? enabled, string? database) = IxrovikDatabaseIsolation.Probe(connection);
            string? warning = IxrovikDatabaseIsolation.Warning(enabled, database);
            // A null warning is the case where the option is reported as on.
            if (warning is null)
            {
                _logger.LogInformation(
                    "[Database] READ_COMMITTED_SNAPSHOT is on for '{Database}'.",
                    database);
            }
            else
            {
                _logger.LogWarning("{Warning}", warning);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "[Database] Could not read the READ_COMMITTED_SNAPSHOT option of the Ixrovik database.");
        }
    }

    /// <summary>
    /// Nothing is held across the host's lifetime, so stopping has nothing to undo.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
