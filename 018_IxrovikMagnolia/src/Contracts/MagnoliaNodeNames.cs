using System.Text;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>The names a content app gives a node it creates.</summary>
internal static class MagnoliaNodeNames
{
    /// <summary>One node's name's limit.</summary>
    public const int MaxLength = 100;

    /// <summary>
    /// <paramref name="requested"/>'s every letter and digit and <c>-</c>, <c>.</c>, <c>_</c>, in order, every
    /// other character at most one <c>-</c> in its place, capped at <see cref="MaxLength"/>, else
    /// <paramref name="fallback"/>.
    /// </summary>
    public static string Of(string? requested, string fallback)
    {
        StringBuilder name = new();
        string text = (requested ?? string.Empty).Trim();

        // Every unsafe character becomes a hyphen, but a run of them becomes only one.
        for (var position = 0; position < text.Length; position++)
        {
            var character = text[position];

            if (char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_')
            {
                name.Append(character);
            }
            else if (name.Length > 0 && name[^1] != '-')
            {
                name.Append('-');
            }
        }

        // Hyphens and dots are trimmed from the ends, and again from the end after the cut to the limit.
        var result = name.ToString().Trim('-', '.');

        if (result.Length > MaxLength)
        {
            // The cut can leave a trailing '-' or '.', which is trimmed again, so the result can
            // be shorter than the limit.
            result = result[..MaxLength].TrimEnd('-', '.');
        }

        return result.Length == 0 ? fallback : result;
    }
}
