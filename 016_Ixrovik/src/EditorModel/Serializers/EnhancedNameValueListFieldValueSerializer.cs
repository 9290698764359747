using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;

using Ixrovik.Content.Editor;

namespace Ixrovik.EditorModel.Serializers;

/// <summary>
/// An Enhanced Name Value List leaf: the URL-encoded pairs it stores are written as a JSON array of
/// <c>{"key", "value"}</c> objects, in stored order.
/// </summary>
public sealed class EnhancedNameValueListFieldValueSerializer : EditorFieldValueSerializerBase
{
  public override IEnumerable<string> FieldTypes
  {
    get
    {
      yield return "enhanced name value list";
    }
  }

  public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
  {
    writer.WriteStartArray();
    foreach (var pair in UrlEncodedStringToList(value ?? string.Empty))
    {
      writer.WriteStartObject();
      writer.WriteString("key", pair.Key);
      writer.WriteString("value", pair.Value);
      writer.WriteEndObject();
    }
    writer.WriteEndArray();
  }

  /// <summary>
  /// Parses "a=1&amp;b=x%20y" into (a,"1"), (b,"x y"). The split is at the first "=", so "k=a=b"
  /// gives value "a=b". Pairs with no "=" are skipped, duplicates are kept in order, "+" decodes
  /// to a space, and an empty string gives an empty list.
  /// </summary>
  private static List<KeyValuePair<string, string>> UrlEncodedStringToList(string text)
  {
    var pairs = new List<KeyValuePair<string, string>>();

    foreach (var part in text.Split('&'))
    {
      var separator = part.IndexOf('=');
      if (separator < 0)
      {
        continue;
      }

      pairs.Add(new KeyValuePair<string, string>(
        WebUtility.UrlDecode(part.Substring(0, separator)),
        WebUtility.UrlDecode(part.Substring(separator + 1))));
    }

    return pairs;
  }
}
