using System;
using System.Collections.Generic;
using System.Text.Json;

using Ixrovik.Content.Editor;
using Ixrovik.FieldSerializers;
using Newtonsoft.Json;

namespace Ixrovik.EditorModel.Serializers;

/// <summary>
/// A Date or Datetime leaf, written as <c>{"date": "…"}</c>, or JSON null when the field holds no date.
/// </summary>
public sealed class DateFieldValueSerializer : EditorFieldValueSerializerBase
{
  public override IEnumerable<string> FieldTypes
  {
    get
    {
      yield return "date";
      yield return "datetime";
    }
  }

  public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
  {
    var date = GetDate(RichTextFieldValueSerializer.CanonicalOf(field, value));

    if (date.HasValue)
    {
      writer.WriteStartObject();
      writer.WritePropertyName("date");
      // Newtonsoft writes the DateTime as a quoted ISO 8601 string, with a trailing Z for a UTC value,
      // and it goes in unchanged as the value of "date".
      writer.WriteRawValue(JsonConvert.SerializeObject(date.Value));
      writer.WriteEndObject();
    }
    else
    {
      writer.WriteNullValue();
    }
  }

  /// <summary>
  /// The canonical date (<c>yyyy-MM-ddTHH:mm:ss</c>, a trailing Z marking UTC); empty or other text means no date.
  /// </summary>
  private static DateTime? GetDate(string? value)
  {
    if (!CanonicalFieldValues.TryParseDateTime(value, out var date, out var isUtc))
    {
      return null;
    }

    return isUtc ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date;
  }
}
