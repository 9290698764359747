/*
 * Writes date and datetime fields as an object with a single date property, or as JSON null when
 * the raw value is empty or not an ISO date.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Newtonsoft.Json;

namespace Ixrovik.FieldSerializers;

using Sitecore.Sites;
using Sitecore.Data.Fields;
using Sitecore.DependencyInjection;

public class DateFieldSerializer : FieldSerializerBase
{
    public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext, string value)
    {
        var date = GetDate(value);

        if (date.HasValue)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("date");
            // The DateTime is serialized with Newtonsoft.Json and written raw, so Newtonsoft's
            // default date format decides the text, not System.Text.Json's.
            writer.WriteRawValue(JsonConvert.SerializeObject(date));
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteNullValue();
        }
    }

    private static DateTime? GetDate(string? value)
    {
        if (value == "") return null;

        var date = Sitecore.DateUtil.IsoDateToDateTime(value);
        // MinValue alone is ambiguous because it is also the result for unparsable input. The
        // value is rejected only when IsIsoDate also says the input is not an ISO date.
        if (date == DateTime.MinValue && !Sitecore.DateUtil.IsIsoDate(value)) return null;

        return date;
    }

    public override IEnumerable<string> GetFieldTypes()
    {
        yield return "date";
        yield return "datetime";
    }
}
