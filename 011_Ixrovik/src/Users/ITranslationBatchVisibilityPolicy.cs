namespace Ixrovik.Users;

/// <summary>Authorization-only policy for viewing others' translation batches; intentionally unenumerated.</summary>
public interface ITranslationBatchVisibilityPolicy
{
    /// <summary>
    /// userName may be null, and the method must still return an answer.
    /// </summary>
    bool CanViewAllBatches(string? userName);
}
