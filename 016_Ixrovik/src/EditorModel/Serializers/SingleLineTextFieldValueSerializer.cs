using System.Collections.Generic;
using System.Text.Json;

using Ixrovik.Content.Editor;

namespace Ixrovik.EditorModel.Serializers;

/// <summary>
/// A Single-Line Text leaf. When the field declares a <c>Source</c>, it is written as the field's custom properties.
/// </summary>
public sealed class SingleLineTextFieldValueSerializer : EditorFieldValueSerializerBase
{
  public override IEnumerable<string> FieldTypes
  {
    get
    {
      yield return "Single-Line Text";
    }
  }

  /// <summary>
  /// Written as-is; a null value becomes a JSON null.
  /// </summary>
  public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer) =>
    writer.WriteStringValue(value);

  public override void WriteCustomProperties(EditorFieldSourceModel field, EditorBuildContext context, Utf8JsonWriter writer)
  {
    // No source gives JSON null rather than an empty object.
    if (string.IsNullOrEmpty(field.Source))
    {
      writer.WriteNullValue();
      return;
    }

    writer.WriteStartObject();
    writer.WriteString("source", field.Source);
    writer.WriteEndObject();
  }
}
