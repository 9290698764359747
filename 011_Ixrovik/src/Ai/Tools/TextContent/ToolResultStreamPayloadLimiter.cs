namespace Ixrovik.Ai.Tools.TextContent;

/// <summary>
/// Cuts a tool result's text to a character limit before it is streamed to clients; the stored
/// result is not touched.
/// </summary>
public static class ToolResultStreamPayloadLimiter
{
    /// <summary>
    /// The text cut to at most <paramref name="maxChars"/> characters, whether it was cut, and its
    /// length before the cut. A null text stays null with length 0. A cut never splits a
    /// surrogate pair, so it may keep one character less than the limit.
    /// </summary>
    public static (string? Value, bool Truncated, int OriginalLength) Truncate(string? value, int maxChars)
    {
        var originalLength = value?.Length ?? 0;
        if (value == null || originalLength <= maxChars)
        {
            return (value, false, originalLength);
        }

        var cut = maxChars > 0 && char.IsHighSurrogate(value[maxChars - 1]) ? maxChars - 1 : maxChars;
        return (value.Substring(0, cut), true, originalLength);
    }
}
