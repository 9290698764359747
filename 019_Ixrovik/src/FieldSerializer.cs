/*
 * Writes a Sitecore field as a JSON object for the editor through a Utf8JsonWriter. The object
 * combines field metadata, fallback and standard-value flags, write permission, and a value
 * rendered by a type-specific serializer when one is registered. The constructor indexes the
 * supplied IFieldSerializer instances by field type, and Serialize and WriteFieldValue both look
 * them up by field.TypeKey. GetItemFields chooses the fields to send, leaving out names that start
 * with an underscore and two container field types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixrovik.Utils;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Extensions.StringExtensions;
using Sitecore.Resources.Media;
using Sitecore.Sites;
using JsonString = System.Text.Json.JsonSerializer;

namespace Ixrovik;

public class FieldSerializer
{
    private readonly Dictionary<string, IFieldSerializer> _serializers;
    private readonly IFallbackProvider _fallbackProvider;

    public FieldSerializer(IEnumerable<IFieldSerializer> fieldSerializers, IFallbackProvider fallbackProvider)
    {
        _fallbackProvider = fallbackProvider;

        // Build key-value pairs list of field types and serializer instances, allowing for a type to be handled by more
        // than one serializer (types are case insensitive)
        var serializers = new Dictionary<string, IFieldSerializer>();
        foreach (var fieldSerializer in fieldSerializers)
        {
            foreach (var typeKey in fieldSerializer.GetFieldTypes())
            {
                // Keys are lowercased when stored, while lookups pass field.TypeKey unchanged to a
                // dictionary with the default case-sensitive comparer. When two serializers list
                // the same type, the one registered later replaces the earlier one.
                serializers[typeKey.ToLowerInvariant()] = fieldSerializer;
            }
        }
        _serializers = serializers;
    }

    public void Serialize(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext context, string value)
    {
        // The short description comes from the field's definition item, looked up by field ID in
        // the item's database; a missing item or database gives an empty string.
        Item fieldDefinition = field.Item?.Database?.GetItem(field.ID);
        string shortDescription = fieldDefinition?["__Short description"] ?? string.Empty;

        writer.WriteStartObject();

        writer.WriteString("id", field.ID.Guid.ToString());

        writer.WriteStartObject("descriptor");
        writer.WriteString("fieldId", field.ID.Guid.ToString());
        writer.WriteStartObject("item");
        writer.WriteString("id", field.Item.ID.Guid.ToString());
        writer.WriteString("language", field.Item.Language.Name);
        writer.WriteNumber("version", field.Item.Version.Number);
        writer.WriteEndObject();
        writer.WriteEndObject();

        writer.WriteString("name", field.Name);
        writer.WriteString("displayName", field.DisplayName);
        writer.WriteString("shortDescription", shortDescription);
        writer.WriteString("type", field.TypeKey);
        writer.WriteNumber("sortOrder", field.Sortorder);
        writer.WriteNumber("sectionSortOrder", field.SectionSortorder);
        writer.WriteString("section", field.SectionDisplayName);

        // Add fallback information
        writer.WriteBoolean("isFallback", field.ContainsFallbackValue);
        writer.WriteBoolean("hasValue", field.HasValue);

        // When the field has a fallback value, add the fallback chain containing at least the current value and one or
        // more previous values in descending order of precedence 
        if (field.ContainsFallbackValue)
        {
            // Skip(1) drops the chain's first entry, and the array is written only when at least
            // one entry remains.
            var fallbackChain = _fallbackProvider.GetFallbackFieldChain(field).Skip(1).ToList();

            if (fallbackChain.Count > 0)
            {
                writer.WriteStartArray("fallbackChain");
                foreach (var fallbackField in fallbackChain)
                {
                    writer.WriteStartObject();

                    writer.WriteString("fieldId", fallbackField.ID.Guid.ToString());

                    writer.WriteStartObject("item");

                    writer.WriteString("id", fallbackField.Item.ID.Guid.ToString());
                    writer.WriteString("language", fallbackField.Item.Language.Name);
                    writer.WriteNumber("version", fallbackField.Item.Version.Number);

                    writer.WriteEndObject();

                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
        }

        writer.WriteBoolean("isShared", field.Shared);
        writer.WriteBoolean("isStandardValue", field.ContainsStandardValue);

        // Embedded items and content parts fields send rawValue as null instead of their stored
        // value.
        if (field.TypeKey != "embedded items" && field.TypeKey != "content parts")
            writer.WriteString("rawValue", value);
        else
            writer.WriteNull("rawValue");

        Item item = field.Item;
        // canWrite needs both write access to the item's language and write rights on the field
        // for the context user.
        writer.WriteBoolean("canWrite", item.Access.CanWriteLanguage() && field.CanUserWrite(Sitecore.Context.User));

        string fieldFormatValue = FieldValueFormat.GetFieldInstructions(field);
        if (!string.IsNullOrWhiteSpace(fieldFormatValue))
            writer.WriteString("formatInstructions", fieldFormatValue);

        // customProperties appears only for types with a registered serializer. Its property name
        // is written first, so SerializeCustomEditorProperties must write exactly one JSON value.
        if (_serializers.TryGetValue(field.TypeKey, out var serializer))
        {
            writer.WritePropertyName("customProperties");
            serializer.SerializeCustomEditorProperties(field, site, writer, context);
        }

        writer.WritePropertyName("value");
        // For the same reason, WriteFieldValue must write exactly one JSON value right after this
        // property name.
        WriteFieldValue(field, site, writer, context, value);

        writer.WriteEndObject();
    }

    public void WriteFieldValue(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext context, string value)
    {
        // Without a registered serializer, the value is written as a plain JSON string.
        if (_serializers.TryGetValue(field.TypeKey, out var serializer))
        {
            serializer.Serialize(field, site, writer, context, value);
        }
        else
            writer.WriteStringValue(value);
    }

    public static IList<Field> GetItemFields(Item item)
    {
        // ReadAll loads every field of the template, not only those with values, before filtering.
        item.Fields.ReadAll();

        // Names starting with an underscore are left out, and so are the same two types that
        // Serialize gives a null rawValue.
        return item.Fields.Where(x => x.Name.StartsWith("_") == false && x.TypeKey != "content parts" && x.TypeKey != "embedded items").ToList();
    }
}
