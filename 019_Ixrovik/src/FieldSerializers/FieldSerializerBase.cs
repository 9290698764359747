/*
 * Base for field serializers. Subclasses write a field's JSON value and list the field type names
 * they handle, while custom editor properties are written as JSON null unless a subclass overrides
 * them.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Ixrovik.FieldSerializers;

using Sitecore.Sites;
using Sitecore.Data.Fields;

public abstract class FieldSerializerBase : IFieldSerializer
{
    public abstract void Serialize(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext, string value);

    public virtual void SerializeCustomEditorProperties(Field field, SiteContext site, Utf8JsonWriter writer,
        ItemSerializationContext serializationContext)
    {
        writer.WriteNullValue();
    }

    public abstract IEnumerable<string> GetFieldTypes();
}
