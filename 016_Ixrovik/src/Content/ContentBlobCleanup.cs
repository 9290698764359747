/*
 * Declares two plain holders: the result of checking whether blob data is still referenced, with
 * its scan counts, and the settings for periodic cleanup.
 */
using System;

namespace Ixrovik.Content;

public sealed class BlobReferenceEvaluation
{
    public BlobReferenceEvaluation(
        BlobReferenceClassification classification,
        int itemsScanned,
        int coordinatesScanned,
        int referencesFound,
        bool recycledStateScanned)
    {
        Classification = classification;
        ItemsScanned = itemsScanned;
        CoordinatesScanned = coordinatesScanned;
        ReferencesFound = referencesFound;
        RecycledStateScanned = recycledStateScanned;
    }

    public BlobReferenceClassification Classification { get; }
    public int ItemsScanned { get; }
    public int CoordinatesScanned { get; }
    public int ReferencesFound { get; }
    public bool RecycledStateScanned { get; }
}

/// <summary>
/// Cleanup is off by default; the other defaults are a seven-day grace period, a fifteen-minute
/// evaluation interval and batches of 100.
/// </summary>
public sealed class BlobCleanupOptions
{
    public bool Enabled { get; set; }
    public TimeSpan GracePeriod { get; set; } = TimeSpan.FromDays(7);
    public TimeSpan EvaluationInterval { get; set; } = TimeSpan.FromMinutes(15);
    public int BatchSize { get; set; } = 100;
}
