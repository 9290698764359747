namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// The item name of a medium made from a generated image.
    /// </summary>
    public static class GeneratedImageMediaName
    {
        /// <summary>
        /// The proposed name capped at the longest item name the host allows (no cap when it is not
        /// positive), without spaces or separators left dangling at the cut.
        /// </summary>
        public static string Create(string proposedName, int maxLength)
        {
            var name = (proposedName ?? string.Empty).Trim();
            if (maxLength > 0 && name.Length > maxLength)
                name = name.Substring(0, maxLength).TrimEnd(' ', '-', '_', '.');
            return name;
        }
    }
}
