/*
 * Writes rich text fields as strings with dynamic links expanded, and reports the field source as
 * the editor profile.
 */
using Sitecore.Data.Fields;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Sitecore.Configuration;
using Sitecore.Links;
using Sitecore.Sites;
using System.Text.Json;

namespace Ixrovik.FieldSerializers
{
    public class RichTextFieldSerializer : FieldSerializerBase
    {
        public override void Serialize(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value)
        {
            writer.WriteStringValue(ExpandDynamicLinks(value));
        }

        public override void SerializeCustomEditorProperties(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext)
        {
            // Write profile name
            writer.WriteStartObject();
            writer.WriteString("profile", field.Source);
            writer.WriteEndObject();
        }

        public override IEnumerable<string> GetFieldTypes()
        {
            yield return "Rich Text";
        }

        private static string ExpandDynamicLinks(string fieldValue)
        {
            // Links expand using the Rendering.SiteResolving setting. The regex then adds a slash
            // before any "~/media" that follows a character other than "/", so src="~/media/a.jpg"
            // becomes src="/~/media/a.jpg". A "~/media" at the very start of the value is left as
            // it is.
            var expandedValue = Sitecore.Links.LinkManager.ExpandDynamicLinks(fieldValue, Settings.Rendering.SiteResolving);
            // Remove the missing / in media links
            return Regex.Replace(expandedValue, "([^/])~/media", "$1/~/media");
        }
    }
}
