namespace Ixrovik.Content.Contracts;

/// <summary>Where an item stands in a store's workflow, in the store's own
/// words: the state, whether it is final, and optionally the process that
/// contains it.</summary>
public sealed class ContentWorkflowState
{
    /// <param name="stateKey">The state's key.</param>
    /// <param name="stateName">The state's display name, or <c>null</c> where
    /// none could be resolved.</param>
    /// <param name="isFinal">Whether the state is final.</param>
    /// <param name="workflowKey">The containing process's key, or
    /// <c>null</c> where the store did not carry the process.</param>
    /// <param name="workflowName">The containing process's display name, or
    /// <c>null</c>.</param>
    public ContentWorkflowState(
        string stateKey,
        string? stateName,
        bool isFinal,
        string? workflowKey = null,
        string? workflowName = null)
    {
        // A coordinate that is in no state answers null rather than building a state with an empty
        // key.
        if (string.IsNullOrWhiteSpace(stateKey))
            throw new ArgumentException(
                "A workflow state is named by the store's own key; a coordinate in no state answers null instead.",
                nameof(stateKey));
        // For each optional text, a blank string is refused and null means absent, so consumers
        // only need to check for null.
        if (stateName is not null && stateName.Trim().Length == 0)
            throw new ArgumentException(
                "A state is either labelled or not labelled; use null for not labelled.",
                nameof(stateName));
        if (workflowKey is not null && workflowKey.Trim().Length == 0)
            throw new ArgumentException(
                "A process is either named or not named; use null for not named.",
                nameof(workflowKey));
        if (workflowName is not null && workflowName.Trim().Length == 0)
            throw new ArgumentException(
                "A process is either named or not named; use null for not named.",
                nameof(workflowName));

        StateKey = stateKey;
        StateName = stateName;
        IsFinal = isFinal;
        WorkflowKey = workflowKey;
        WorkflowName = workflowName;
    }

    /// <summary>The state's key.</summary>
    public string StateKey { get; }

    /// <summary>The state's display name, or <c>null</c> where
    /// no name could be resolved.</summary>
    public string? StateName { get; }

    /// <summary>Whether the state is final.</summary>
    public bool IsFinal { get; }

    /// <summary>The containing process's key, or <c>null</c>.</summary>
    public string? WorkflowKey { get; }

    /// <summary>The containing process's display name, or <c>null</c>.</summary>
    public string? WorkflowName { get; }
}
