namespace Ixrovik.Services
{
    /// <summary>
    /// Decides whether a description should be generated: only for a versioned,
    /// non-fallback item that has no description yet.
    /// </summary>
    public static class ImageDescriptionEligibility
    {
        /// <summary>
        /// All three must hold; a whitespace-only description counts as missing.
        /// </summary>
        public static bool ShouldGenerate(bool hasVersion, bool isFallback, string existingDescription)
        {
            return hasVersion && !isFallback && string.IsNullOrWhiteSpace(existingDescription);
        }
    }
}
