namespace Ixrovik.ComponentConversion;

/// <summary>
/// Fixed vocabulary of conversion-plan child actions. The values persist in plan
/// metadata and the matching audit reasons; never localize or rename them.
/// </summary>
public static class ConversionChildActionNames
{
    /// <summary>
    /// Persisted values; renaming them breaks stored plans and audit reasons.
    /// </summary>
    public const string Move = "move";
    public const string Convert = "convert";
    public const string Remove = "remove";
}
