/*
 * Describes how the editor frontend is served, either by a development server or from a folder of
 * static files. The private constructor means instances come only from StaticFiles or the shared
 * DevelopmentServer.
 */
namespace Ixrovik.Hosting
{
    public sealed class EditorFrontendServing
    {
        private EditorFrontendServing(
            EditorFrontendServingMode mode,
            string staticFilesPath)
        {
            Mode = mode;
            StaticFilesPath = staticFilesPath;
        }

        public static EditorFrontendServing StaticFiles(string staticFilesPath)
        {
            // A path of only whitespace is refused as well, so a static-files instance always
            // carries a non-blank folder.
            if (string.IsNullOrWhiteSpace(staticFilesPath))
            {
                throw new System.ArgumentException(
                    "A static editor export needs its folder.", nameof(staticFilesPath));
            }

            return new EditorFrontendServing(
                EditorFrontendServingMode.StaticFiles,
                staticFilesPath);
        }

        public EditorFrontendServingMode Mode { get; }

        /// <summary>
        /// Null only for the DevelopmentServer instance.
        /// </summary>
        public string? StaticFilesPath { get; }

        /// <summary>
        /// A single shared instance, created once with no folder.
        /// </summary>
        public static EditorFrontendServing DevelopmentServer { get; } = new EditorFrontendServing(
            EditorFrontendServingMode.DevelopmentServer, null);
    }
}
