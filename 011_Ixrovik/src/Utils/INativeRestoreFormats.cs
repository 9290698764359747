namespace Ixrovik.Utils;

/// <summary>Context-owned Unicode restore normalization used by native authoring/delivery paths.</summary>
public interface INativeRestoreFormats
{
    /// <summary>
    /// Turns an arbitrary name into one that is a valid item name.
    /// </summary>
    string ProposeValidItemName(string name);
    /// <summary>
    /// Only builds the exception. Callers must throw it themselves.
    /// </summary>
    Exception CreateInvalidItemException(string message);
}
