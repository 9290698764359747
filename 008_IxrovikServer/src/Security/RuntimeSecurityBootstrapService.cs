/*
 * Hosted service that prepares runtime authentication once at host start. In order, it applies
 * database migrations, runs the optional account-id backfill, makes sure a bootstrap administrator
 * exists, and issues a first-administrator setup code when one is pending. All services come from
 * one DI scope that is disposed when StartAsync ends. A missing migration service or a failed
 * migration is logged as critical and the method returns without throwing, so the host keeps
 * starting but every later step is skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Services;
using Ixrovik.Settings.Cutover;

namespace Ixrovik.Server.Security;

internal sealed class RuntimeSecurityBootstrapService : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<RuntimeSecurityBootstrapService> _logger;

    public RuntimeSecurityBootstrapService(IServiceProvider services, ILogger<RuntimeSecurityBootstrapService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken cancellationToken)
    {
        // A scope is created so services registered as scoped can be resolved from this long-lived
        // hosted service.
        using var scope = _services.CreateScope();
        var migrations = scope.ServiceProvider.GetService<IDatabaseMigrationService>();
        if (migrations is null)
        {
            _logger.LogCritical("Runtime authentication cannot initialize because the database migration service is unavailable.");
            return;
        }

        // Runs synchronously and must succeed before any user-store work, which depends on the
        // upgraded schema.
        var migrationResult = migrations.PerformUpgrade();
        if (!migrationResult.Success)
        {
            _logger.LogCritical("Runtime authentication database migration failed: {Message}", migrationResult.ErrorMessage);
            return;
        }

        // Only when at least one migration actually ran is the cached live-settings backend state
        // invalidated; a no-op upgrade leaves it alone.
        if (migrationResult.ExecutedMigrations is { Count: > 0 })
        {
            (scope.ServiceProvider.GetService<Ixrovik.Settings.Cutover.LiveSettingsBackendState>())?.Invalidate();
        }

        var users = scope.ServiceProvider.GetRequiredService<RuntimeUserStore>();
        var backfill = scope.ServiceProvider.GetService<AccountIdBackfillService>();
        // The backfill is optional and is awaited before the bootstrap administrator is ensured.
        if (backfill is not null) await backfill.RunReadByIdColumnsAsync(cancellationToken).ConfigureAwait(false);

        // A non-null result is reported as a newly created administrator whose password must be
        // changed.
        var bootstrapAdmin = await users.EnsureBootstrapAdminAsync(cancellationToken).ConfigureAwait(false);
        if (bootstrapAdmin is not null)
        {
            _logger.LogWarning(
                "Created bootstrap administrator {UserName} ({SubjectId}). The password must be changed before normal use.",
                bootstrapAdmin.UserName,
                bootstrapAdmin.SubjectId);
        }

        var setup = scope.ServiceProvider.GetRequiredService<AdministratorSetup>();
        // A non-null code means setup is pending; it is logged with the setup path, its lifetime
        // in hours and the file path the setup object reports.
        var issuedCode = await setup.IssueIfPendingAsync(cancellationToken).ConfigureAwait(false);
        if (issuedCode is not null)
        {
            _logger.LogWarning(
                "No administrator exists. Create the first administrator at {SetupPath} with the one-time setup code {SetupCode} (valid {Hours} hours or until an administrator exists; every start issues a new code; also written to {SetupCodeFile}).",
                "/ixrovik/auth/setup", issuedCode, AdministratorSetup.CodeLifetime.TotalHours, setup.CodeFilePath);
        }
    }

    /// <summary>
    /// Nothing is started in the background, so there is nothing to stop.
    /// </summary>
    public System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken cancellationToken)
    {
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
