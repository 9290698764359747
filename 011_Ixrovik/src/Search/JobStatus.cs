namespace Ixrovik.Search;

/// <summary>
/// Status of a background index job.
/// </summary>
internal enum JobStatus
{
    /// <summary>
    /// Running is the only state that is not final.
    /// </summary>
    Running,
    Completed,
    Failed,
    Cancelled
}
