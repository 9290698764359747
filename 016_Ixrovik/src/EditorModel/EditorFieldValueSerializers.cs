using System.Collections.Generic;
using System.Text.Json;
using Ixrovik.Content.Editor;

namespace Ixrovik.EditorModel;

/// <summary>
/// Writes one editor field's current typed value for the JSON editor, keyed on the field's presentation type key.
/// </summary>
public interface IEditorFieldValueSerializer
{
    /// <summary>
    /// The presentation type keys this serializer handles.
    /// </summary>
    IEnumerable<string> FieldTypes { get; }

    /// <summary>Writes the field's current typed value under the already-written key in a value object.</summary>
    void WriteValue(EditorFieldSourceModel field, string value, EditorBuildContext context, Utf8JsonWriter writer);

    /// <summary>
    /// Writes this field type's own custom properties value, or null where it declares none.
    /// </summary>
    void WriteCustomProperties(EditorFieldSourceModel field, EditorBuildContext context, Utf8JsonWriter writer);
}

/// <summary>
/// The shared base of the editor's value serializers: each one owns the presentation type keys it serves and may
/// override <see cref="WriteCustomProperties"/>; the <c>null</c> default is what a field whose kind declares none
/// keeps.
/// </summary>
public abstract class EditorFieldValueSerializerBase : IEditorFieldValueSerializer
{
    public abstract IEnumerable<string> FieldTypes { get; }

    public abstract void WriteValue(EditorFieldSourceModel field, string value, EditorBuildContext context, Utf8JsonWriter writer);

    /// <summary>
    /// Writes a JSON null so the property still gets a value even when the field declares no custom
    /// properties.
    /// </summary>
    public virtual void WriteCustomProperties(EditorFieldSourceModel field, EditorBuildContext context, Utf8JsonWriter writer)
        => writer.WriteNullValue();
}
