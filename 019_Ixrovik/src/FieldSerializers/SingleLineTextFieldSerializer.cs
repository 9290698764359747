/*
 * Writes single-line text values as plain JSON strings. Editor properties are null when the field
 * has no source; otherwise they are an object holding that source under "source".
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Sitecore.Data.Fields;
using Sitecore.Sites;

namespace Ixrovik.FieldSerializers
{
    public class SingleLineTextFieldSerializer : FieldSerializerBase
	{
		public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value)
		{
			writer.WriteStringValue(value);
		}

		public override void SerializeCustomEditorProperties(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext)
        {
            if (string.IsNullOrEmpty(field.Source))
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartObject();
                writer.WriteString("source", field.Source);
                writer.WriteEndObject();
            }
		}

		public override IEnumerable<string> GetFieldTypes()
        {
            yield return "Single-Line Text";
        }
	}
}
