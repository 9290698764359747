namespace Ixrovik.Ai
{
    /// <summary>
    /// Stable renderer-facing result text for generated media tool calls.
    ///
    /// Keep this as the single source of truth for the generated media ID line.
    /// Runtime code that produces the result and renderer code that extracts the
    /// ID should both use this constant so wording changes do not silently break
    /// tool-card media-shelf preloading.
    /// </summary>
    public static class GeneratedMediaToolResult
    {
        public const string MediaItemIdMessageLabel = "Media item ID:";

        public static string Format(
            string action,
            string mediaItemId
            )
        {
            // For example, Format("Created", "abc") gives "Created Media item ID: abc".
            return $"{action} {MediaItemIdMessageLabel} {mediaItemId}";
        }
    }
}
