/*
 * Root folder id and path for shared components, and whether users choose.
 */
namespace Ixrovik.ComponentProviders
{
    public class SharedComponentTargetInfo
    {
        public string RootFolderId { get; set; }
        public string RootFolderPath { get; set; }
        public bool AllowUserSelection { get; set; }
    }
}
