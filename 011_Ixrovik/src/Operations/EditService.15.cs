#nullable enable
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Orchestrates structured timeline edits, persistence, and undo/redo.
    /// </summary>
    public partial class EditService
    {
        private sealed partial class PlacementSet
        {
            /// <summary>
            /// Read-only and recomputed on each access from the already loaded parent, so it
            /// follows that parent's current coordinate.
            /// </summary>
            public ContentEditCoordinate ParentCoordinate => EditService.CoordinateOfLoaded(this.Parent);
        }
    }
}
