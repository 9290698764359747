namespace Ixrovik;

public partial class EditorController
{
    /// <summary>
    /// The count of items an export has written, shared by the calls that walk the subtree.
    /// </summary>
    private sealed class ExportTally
    {
        public int Items;
    }
}
