using System.Collections.Generic;
using System.Text.Json;

using Ixrovik.Content.Editor;

namespace Ixrovik.EditorModel.Serializers;

/// <summary>
/// A Multi-Line Text leaf: the text is written as one JSON string, line breaks kept.
/// </summary>
public sealed class MultiLineTextFieldValueSerializer : EditorFieldValueSerializerBase
{
  public override IEnumerable<string> FieldTypes
  {
    get
    {
      yield return "Multi-Line Text";
    }
  }

  /// <summary>
  /// Written as-is; a null value becomes a JSON null.
  /// </summary>
  public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer) =>
    writer.WriteStringValue(value);
}
