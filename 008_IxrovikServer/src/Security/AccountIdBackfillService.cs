using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Services;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

/// <summary>
/// Fills account ids onto the rows written before they existed (see <see cref="AccountIdBackfill"/>).
/// Repeats until every column is done or missing; while another node runs the backfill, this node waits.
/// </summary>
internal sealed class AccountIdBackfillService(
    IConfiguration configuration,
    IAccountIdDirectory directory,
    ILogger<AccountIdBackfillService> logger)
    : BackgroundService
{
    /// <summary>Delay before the first run after startup.</summary>
    internal static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);

    /// <summary>Delay between runs until the backfill is complete.</summary>
    internal static readonly TimeSpan RepeatInterval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The backfill is on unless configuration turns it off explicitly; a missing key counts as
        // enabled.
        if (!configuration.GetValue("Ixrovik:AccountIds:Backfill:Enabled", true))
        {
            return;
        }

        var connectionString = IxrovikServerServices.IxrovikConnectionString(configuration);
        // Without a connection string there is no store to backfill, so the service ends quietly
        // instead of retrying.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        try
        {
            // The start delay is cancellable, so a host that stops during startup leaves through
            // the catch below rather than faulting.
            await Task.Delay(StartDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                // True means every column is done or missing; the service then ends for good and
                // does not run again until the host restarts.
                if (await RunOnceAsync(connectionString, stoppingToken).ConfigureAwait(false))
                {
                    return;
                }

                // An unfinished pass, another node holding the backfill, or a logged failure all
                // wait one full interval before the next try.
                await Task.Delay(RepeatInterval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Runs one pass over the columns whose store writes the id.</summary>
    internal Task RunReadByIdColumnsAsync(CancellationToken cancellationToken)
    {
        var connectionString = IxrovikServerServices.IxrovikConnectionString(configuration);
        // This path returns the same pass as a task without its result, so a caller cannot tell a
        // finished pass from one left for later.
        return string.IsNullOrWhiteSpace(connectionString)
            ? Task.CompletedTask
            : RunOnceAsync(connectionString, cancellationToken, column => column.WritesId);
    }

    /// <summary>
    /// One pass over every column. <c>false</c> retries the (unfinished) pass at the next interval.
    /// <paramref name="include"/> selects which columns are inspected; without it all of them are.
    /// </summary>
    internal async Task<bool> RunOnceAsync(string connectionString, CancellationToken cancellationToken, Func<AccountIdColumn, bool>? include = null)
    {
        try
        {
            // A fresh backfill is built on every pass, so the batch size is read anew each time
            // and a configuration change applies from the next run on.
            var backfill = new AccountIdBackfill(new SqlConnections(connectionString), directory)
            {
                BatchSize = configuration.GetValue("Ixrovik:AccountIds:Backfill:BatchSize", 1000),
                HostIdentity = directory is NameIsIdAccountDirectory ? "name" : "subject",
                Include = include
            };
            var report = await backfill.RunAsync(cancellationToken).ConfigureAwait(false);
            // A null report means another node holds the backfill; this node does no work and asks
            // to be retried.
            if (report is null)
            {
                logger.LogInformation("The account-id backfill runs on another node; this node waits for the next interval.");
                return false;
            }

            // Columns with nothing filled and nothing unresolved are not logged, so a quiet pass
            // logs nothing at all.
            foreach (var column in report.Where(r => r.Filled > 0 || r.Unresolved > 0))
            {
                logger.LogInformation(
                    "Account ids for {Column}: {Filled} rows filled, {Unresolved} rows with names that resolve to no account ({Names}), longest batch {MaxBatchMs} ms, state {State}.",
                    column.Key, column.Filled, column.Unresolved,
                    string.Join(", ", column.UnresolvedNames.Take(10).Select(pair => $"{pair.Key}: {pair.Value}")),
                    column.MaxBatchMs, column.State);
            }

            // A column whose state is neither Done nor Missing keeps the whole service repeating.
            return report.All(r => r.State is "Done" or "Missing");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every fault except cancellation is logged and turned into a retry, so one failing
            // pass never stops the host.
            logger.LogError(ex, "The account-id backfill failed; it resumes at the next interval where it stopped.");
            return false;
        }
    }

    /// <summary>Opens a new SQL connection on every call.</summary>
    private sealed class SqlConnections(string connectionString) : IDbConnectionFactory
    {
        /// <summary>
        /// The caller owns each returned connection and must open and dispose it.
        /// </summary>
        public System.Data.Common.DbConnection CreateConnection() => new Microsoft.Data.SqlClient.SqlConnection(connectionString);
    }
}
