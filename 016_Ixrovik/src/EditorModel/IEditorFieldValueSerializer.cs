/*
 * Writes an editor field's value and its custom properties as JSON through a Utf8JsonWriter, for
 * the field type names listed in FieldTypes.
 */
using System.Text.Json;
using Ixrovik.Content.Editor;

namespace Ixrovik.EditorModel
{
    public interface IEditorFieldValueSerializer
    {
        IEnumerable<string> FieldTypes { get; }

        void WriteValue(
            EditorFieldSourceModel field,
            string? value,
            EditorBuildContext context,
            Utf8JsonWriter writer);

        void WriteCustomProperties(
            EditorFieldSourceModel field,
            EditorBuildContext context,
            Utf8JsonWriter writer);
    }
}
