namespace Ixrovik.Contentful.Cma;

/// <summary>
/// A restore step failed; the cause is kept as the inner exception.
/// </summary>
public sealed class CmaRootRestoreStepException : Exception
{
    /// <summary>
    /// Pass outcomeUnknown as true when the restore may have taken effect despite the failure, so
    /// callers re-read state before retrying.
    /// </summary>
    public CmaRootRestoreStepException(bool outcomeUnknown, Exception inner)
        : base("Restore was not acknowledged after publication.", inner)
    {
        OutcomeUnknown = outcomeUnknown;
    }

    /// <summary>
    /// Whether the outcome of the failed restore step is unknown.
    /// </summary>
    public bool OutcomeUnknown { get; }
}
