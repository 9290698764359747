/*
 * Writes number and integer fields as JSON numbers, or as null when the value is empty or
 * unparsable.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Sitecore.Data.Fields;
using Sitecore.Sites;

namespace Ixrovik.FieldSerializers
{
    public class NumberFieldSerializer : FieldSerializerBase
    {
        public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value)
        {
            var num = GetDecimal(value);
            if (num.HasValue)
            {
                writer.WriteNumberValue(num.Value);
            } else
                writer.WriteNullValue();
        }

        /// <summary>
        /// Uses invariant culture with NumberStyles.Any, so commas are group separators and
        /// exponents, parentheses and spaces are accepted: "1,234.5" gives 1234.5 and "abc" gives
        /// null.
        /// </summary>
        public static decimal? GetDecimal(string val)
        {
            if (string.IsNullOrEmpty(val))
                return null;
            if (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var numeric))
            {
                return numeric;
            }
            return null;
        }

        public override IEnumerable<string> GetFieldTypes()
        {
            yield return "number";
            yield return "integer";
        }
    }
}
