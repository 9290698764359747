namespace Ixrovik.Agents.Execution;

/// <summary>
/// Validates one tool's stored argument JSON before a restart recovery trusts it.
/// A tool whose arguments were checked against caller-visible state the moment the
/// tool ran registers the same checks here, so recovery re-runs them against the
/// state that exists now instead of trusting a stale copy sitting in the database.
/// </summary>
/// <remarks>
/// Recovery validates stored arguments against current state because the tool's own
/// normal execution path ran them against earlier state. A held recovery revalidates
/// instead of re-emitting, which would duplicate every row already landed.
/// </remarks>
public interface IPersistedToolCallResumeValidator
{
    /// <summary>The function name this validator speaks for, as the tool schema declares it.</summary>
    string ToolName { get; }

    /// <summary>Returns a hard failure when the stored arguments cannot be trusted as-is.</summary>
    PersistedToolCallResumeValidationResult Validate(string? functionArguments);
}
