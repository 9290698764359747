using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

using Ixrovik.Content.Editor;

namespace Ixrovik.EditorModel.Serializers;

/// <summary>
/// A Number or Integer leaf, written as a JSON number.
/// </summary>
public sealed class NumberFieldValueSerializer : EditorFieldValueSerializerBase
{
  public override IEnumerable<string> FieldTypes
  {
    get
    {
      yield return "number";
      yield return "integer";
    }
  }

  /// <summary>
  /// Empty or unparseable values become JSON null instead of failing the item.
  /// </summary>
  public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
  {
    var number = GetDecimal(RichTextFieldValueSerializer.CanonicalOf(field, value));
    if (number.HasValue)
    {
      writer.WriteNumberValue(number.Value);
    }
    else
    {
      writer.WriteNullValue();
    }
  }

  /// <summary>
  /// Invariant culture with <see cref="NumberStyles.Any"/>, so "1,234.5" reads as 1234.5 whatever the server culture.
  /// </summary>
  private static decimal? GetDecimal(string? value)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }

    return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : null;
  }
}
