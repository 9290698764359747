using Ixrovik.Content;
using Ixrovik.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Media;

/// <summary>
/// Works off the blob cleanup log once the providers are live: each armed candidate is checked
/// for references again; a blob nothing references any more is logically deleted (logged and
/// taken off the log), a referenced one is taken off the log, and one whose scan could not
/// finish waits for the next pass. Without a candidate store or a reference evaluator there is
/// nothing to do.
/// </summary>
internal sealed class BlobCleanupLogWorker : BackgroundService
{
    /// <summary>The pause between two passes over the log.</summary>
    internal static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(10);

    /// <summary>The most candidates one pass takes.</summary>
    internal const int PassSize = 100;

    private readonly IServiceProvider _services;
    private readonly TimeProvider _time;
    private readonly ILogger<BlobCleanupLogWorker> _logger;

    public BlobCleanupLogWorker(IServiceProvider services, ILogger<BlobCleanupLogWorker> logger)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _time = services.GetService<TimeProvider>() ?? TimeProvider.System;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var candidates = _services.GetService<IBlobCleanupCandidateStore>();
        var evaluator = _services.GetService<IBlobReferenceEvaluator>();
        if (candidates is null || evaluator is null)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Pass(candidates, evaluator);
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "[Media] A pass over the blob cleanup log failed.");
            }

            await Task.Delay(PassInterval, _time, stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>Settles the armed candidates of one pass; returns how many blobs were logically deleted.</summary>
    internal int Pass(IBlobCleanupCandidateStore candidates, IBlobReferenceEvaluator evaluator)
    {
        var deleted = 0;
        foreach (var candidate in candidates.GetArmed(_time.GetUtcNow().UtcDateTime, PassSize))
        {
            var evaluation = evaluator.Evaluate(candidate);
            switch (evaluation.Classification)
            {
                case BlobReferenceClassification.Collectable:
                    _logger.LogInformation(
                        "[Media] Blob {BlobId} of item {ItemId} in {Database} ({Provider}) is referenced nowhere and is deleted: {Reason}.",
                        candidate.BlobId, candidate.ItemId, candidate.DatabaseName, candidate.ProviderName, candidate.Reason);
                    candidates.Abandon(candidate.CandidateId);
                    deleted++;
                    break;
                case BlobReferenceClassification.Referenced:
                    candidates.Abandon(candidate.CandidateId);
                    break;
                default:
                    // The scan did not see everything: the candidate stays armed for the next pass.
                    break;
            }
        }

        return deleted;
    }
}
