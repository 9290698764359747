using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Ixrovik.Services;

namespace Ixrovik.Settings.Cutover;

/// <summary>
/// Holds startup until the Ixrovik database accepts connections, so a host started together with
/// its database does not fail on the first migration.
/// </summary>
internal sealed class DatabaseStartupWait
{
    /// <summary>Seconds to wait for the database; zero or less skips the wait.</summary>
    public const string BudgetKey = "Ixrovik:Database:StartupWaitSeconds";

    private static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly IDbConnectionFactory _probe;
    private readonly ILogger _logger;

    public DatabaseStartupWait(IDbConnectionFactory probe, ILogger logger)
    {
        _probe = probe;
        _logger = logger;
    }

    public static TimeSpan Budget(IConfiguration configuration)
        => int.TryParse(configuration[BudgetKey], out var seconds) ? TimeSpan.FromSeconds(seconds) : DefaultBudget;

    /// <summary>
    /// Retries opening a connection until one opens or the budget is spent; the last failure is
    /// thrown then. A database that came up only after a failed try invalidates the settings
    /// backend state, which may have been read while the database was away.
    /// </summary>
    public async Task WaitAsync(TimeSpan budget, LiveSettingsBackendState? state, CancellationToken cancellationToken)
    {
        var elapsed = Stopwatch.StartNew();
        var attempts = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempts++;
            try
            {
                await using (var connection = _probe.CreateConnection())
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                }

                if (attempts > 1)
                {
                    _logger.LogInformation("[Migrations] The Ixrovik database is reachable after {Seconds:0} s.", elapsed.Elapsed.TotalSeconds);
                    state?.Invalidate();
                }

                return;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (elapsed.Elapsed + RetryDelay > budget)
                {
                    _logger.LogError(exception, "[Migrations] The Ixrovik database was not reachable within {Seconds:0} s.", budget.TotalSeconds);
                    throw;
                }

                _logger.LogWarning("[Migrations] Waiting for the Ixrovik database (attempt {Attempt}): {Message}", attempts, exception.Message);
            }

            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
