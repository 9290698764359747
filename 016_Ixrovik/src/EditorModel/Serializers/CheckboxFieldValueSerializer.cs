using System.Collections.Generic;
using System.Text.Json;

using Ixrovik.Content.Editor;
using Ixrovik.FieldSerializers;

namespace Ixrovik.EditorModel.Serializers;

/// <summary>
/// A Checkbox leaf, written as a JSON boolean.
/// </summary>
public sealed class CheckboxFieldValueSerializer : EditorFieldValueSerializerBase
{
  public override IEnumerable<string> FieldTypes
  {
    get
    {
      yield return "checkbox";
    }
  }

  /// <summary>
  /// True for the stored flag "1" or the canonical word "true" (any case); empty, "0", "false" or any other text is false.
  /// </summary>
  public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
  {
    var shown = RichTextFieldValueSerializer.CanonicalOf(field, value);
    writer.WriteBooleanValue(shown == "1" || (CanonicalFieldValues.TryParseBoolean(shown, out var flag) && flag));
  }
}
