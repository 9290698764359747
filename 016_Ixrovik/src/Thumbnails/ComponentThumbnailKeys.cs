/*
 * Holds length limits for thumbnail keys, medium ids and alternate text. The validator returns a
 * key unchanged only if it is non-blank and no longer than 256 characters.
 */
namespace Ixrovik.Thumbnails;

/// <summary>
/// Shared aggregate-key bounds and key validation for component thumbnails.
/// </summary>
public static class ComponentThumbnailKeys
{
    public const int MaximumKeyLength = 256;
    public const int MaximumMediumIdLength = 256;
    public const int MaximumAlternateTextLength = 1000;

    internal static string Required(string value, string argument)
    {
        // A whitespace-only value counts as blank, and a 257-character key throws.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A thumbnail row is keyed by a non-blank value.", argument);
        if (value.Length > MaximumKeyLength) throw new ArgumentException($"A thumbnail key is at most {MaximumKeyLength} characters.", argument);
        return value;
    }
}
