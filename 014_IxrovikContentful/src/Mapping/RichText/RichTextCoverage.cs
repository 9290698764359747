/*
 * Immutable outcome of a rich-text coverage check: either the shared Covered instance with no
 * reason, or an uncovered result built only through Uncovered.
 */
namespace Ixrovik.Contentful.Mapping.RichText;

public sealed class RichTextCoverage
{
    private RichTextCoverage(bool isCovered, string? reason)
    {
        IsCovered = isCovered;
        Reason = reason;
    }

    public static RichTextCoverage Covered { get; } = new(isCovered: true, reason: null);

    /// <summary>
    /// A null, empty or whitespace reason throws, so every uncovered result states why.
    /// </summary>
    public static RichTextCoverage Uncovered(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("An uncovered value states a reason.", nameof(reason));
        }

        return new(isCovered: false, reason);
    }

    public bool IsCovered { get; }

    public string? Reason { get; }

    public override string ToString() => IsCovered ? "covered" : $"uncovered: {Reason}";
}
