using Ixrovik.ComponentProviders;

namespace Ixrovik.Content.Editor
{
    /// <summary>
    /// Reads normalized editor item facts. Implementations return null when the
    /// item has no field section contexts to emit.
    /// </summary>
    public interface IEditorItemFactsSource : IEditorItemSource
    {
        /// <summary>
        /// Null when the item has no field section contexts to emit.
        /// </summary>
        EditorItemSourceModel? Describe(
            ContentItemReference item,
            EditorItemSourceRequest request);

        EditorItemStateModel DescribeState(ContentItemReference item);

        /// <summary>
        /// Null results mean the field is not described here.
        /// </summary>
        EditorFieldSourceModel? DescribeField(
            EditorFieldReference field);

        EditorFieldSourceModel? DescribeFieldValueFacts(EditorFieldReference field);
    }
}
