using System.Collections.Concurrent;

namespace Ixrovik.CaptureSidecar
{
    /// <summary>
    /// The kinds of capture job a worker may serve.
    /// </summary>
    public static class CaptureJobKinds
    {
        public const string Cms = "cms";
        public const string Web = "public-web";

        /// <summary>The tool name the sidecar serves for screenshots of public URLs.</summary>
        public const string WebToolName = "capture-url-screenshot";

        /// <summary>
        /// Comparison is ordinal and case-sensitive, so callers lowercase first;
        /// FromConnectionString does, and anything else is dropped rather than stored.
        /// </summary>
        public static bool IsKnown(string kind) =>
            kind == Cms || kind == Web;
    }
}
