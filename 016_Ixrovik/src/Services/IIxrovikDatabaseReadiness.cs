namespace Ixrovik.Services;

/// <summary>The CMS database's readiness: whether Ixrovik may serve and write against it yet.</summary>
public interface IIxrovikDatabaseReadiness
{
    /// <summary>
    /// How long the database stays marked not ready once MarkNotReadyForRetryInterval is called.
    /// </summary>
    TimeSpan RetryInterval { get; }
    /// <summary>
    /// Pass forceRefresh to skip any cached status.
    /// </summary>
    IxrovikDatabaseReadinessStatus GetStatus(bool forceRefresh = false);

    /// <summary>Marks the CMS database known-not-ready for one retry interval, for fail-fast consumers.</summary>
    void MarkNotReadyForRetryInterval(string reason);
}
