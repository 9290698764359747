/*
 * Writes an enhanced name value list field as a JSON array of key/value objects, parsed from its
 * URL-encoded raw value and kept in source order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Ixrovik.FieldSerializers;

using Sitecore.Sites;
using Sitecore.Data.Fields;

public class EnhancedNameValueListFieldSerializer : FieldSerializerBase
{
    public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext, string value)
    {
        writer.WriteStartArray();
        // An empty raw value splits into one segment with no '=', so the array comes out empty.
        foreach (var kvp in UrlEncodedStringToList(value))
        {
            writer.WriteStartObject();
            writer.WriteString("key", kvp.Key);
            writer.WriteString("value", kvp.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    public static List<KeyValuePair<string, string>> UrlEncodedStringToList(string str)
    {
        var lst = new List<KeyValuePair<string, string>>();

        var items = str.Split(new[] { '&' });
        for (var i = 0; i < items.Length; i++)
        {
            var text = items[i];
            // Only the first '=' separates key from value: for "a=b=c" the key is "a" and the
            // value is "b=c". Segments without '=' are dropped, duplicate keys are all kept, and
            // both parts are URL-decoded, so "+" and "%20" become spaces.
            var num = text.IndexOf("=", StringComparison.InvariantCulture);
            if (num < 0)
            {
                continue;
            }

            var key = text.Substring(0, num);
            var value = text.Substring(num + 1);
            lst.Add(new KeyValuePair<string, string>(System.Net.WebUtility.UrlDecode(key), System.Net.WebUtility.UrlDecode(value)));
        }

        return lst;
    }

    public override IEnumerable<string> GetFieldTypes()
    {
        yield return "enhanced name value list";
    }
}
