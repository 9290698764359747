using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;

namespace Ixrovik.EditorModel
{
    /// <summary>
    /// Returns null when a node is not represented through this fallback shape.
    /// The native sections source uses the returned section/state/field facts
    /// as the shared normalized editor projection.
    /// </summary>
    public interface IEditorItemViewFactsSource
    {
        /// <summary>
        /// Null when the node is not represented through this shape.
        /// </summary>
        EditorItemSourceModel? DescribeWithView(
            EditorItemSourceRequest request,
            EditingView view);
    }
}
