using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// Runs the <see cref="OutsideEditSettler"/> on the one node of the cluster that holds the
/// settle lock: that node follows the inbox, settles due edits and records them, and prunes
/// once an hour. The others wait and try the lock again, so a stopped owner is replaced.
/// </summary>
internal sealed class SettleOwner : BackgroundService
{
    /// <summary>The application lock the owner holds for as long as its connection stays open.</summary>
    internal const string LockResource = "Ixrovik.ContentWebhooks.SettleOwner";

    /// <summary>The pause between two passes of the settler.</summary>
    internal static readonly TimeSpan StepInterval = TimeSpan.FromSeconds(5);

    /// <summary>How long a node that does not own the lock waits before asking again.</summary>
    internal static readonly TimeSpan OwnerRetry = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan PruneInterval = TimeSpan.FromHours(1);

    private readonly OutsideEditSettler _settler;
    private readonly string _connectionString;
    private readonly TimeProvider _time;
    private readonly ILogger<SettleOwner> _logger;

    public SettleOwner(OutsideEditSettler settler, string connectionString, TimeProvider time, ILogger<SettleOwner> logger)
    {
        _settler = settler ?? throw new ArgumentNullException(nameof(settler));
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _connectionString = connectionString;
        _time = time ?? TimeProvider.System;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync(stoppingToken).ConfigureAwait(false);
                if (await TryOwnAsync(connection, stoppingToken).ConfigureAwait(false))
                {
                    _logger.LogInformation("[Webhooks] This node settles outside edits.");
                    await RunAsync(stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                _logger.LogError(error, "[Webhooks] Settling outside edits stopped; trying again.");
            }

            await Task.Delay(OwnerRetry, _time, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>Passes of the settler while the lock is held; a failing pass is logged and the next one runs.</summary>
    private async Task RunAsync(CancellationToken stoppingToken)
    {
        var nextPrune = _time.GetUtcNow();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _settler.StepAsync(stoppingToken).ConfigureAwait(false);
                if (_time.GetUtcNow() >= nextPrune)
                {
                    await _settler.PruneAsync(stoppingToken).ConfigureAwait(false);
                    nextPrune = _time.GetUtcNow() + PruneInterval;
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning(error, "[Webhooks] A pass of the outside edit settler failed.");
            }

            await Task.Delay(StepInterval, _time, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>Takes the session lock without waiting; true when this connection now holds it.</summary>
    private static async Task<bool> TryOwnAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        await using var command = RuntimeLinkedCmsTokenStore.Command(connection, null,
            "DECLARE @granted int; " +
            "EXEC @granted = sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 0; " +
            "SELECT @granted;",
            [("@Resource", LockResource)]);
        var granted = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return granted is not null and not DBNull && Convert.ToInt32(granted) >= 0;
    }
}
