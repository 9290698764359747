/*
 * Writes a checkbox field as a JSON boolean that is true only when the raw value is exactly "1";
 * an empty value, a null value, "0" or any other text gives false.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.FieldSerializers;

using Sitecore.Sites;
using Sitecore.Data.Fields;

public class CheckboxFieldSerializer : FieldSerializerBase
{
    public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext, string value)
    {
        writer.WriteBooleanValue(value == "1");
    }

    public override IEnumerable<string> GetFieldTypes()
    {
        yield return "checkbox";
    }
}
