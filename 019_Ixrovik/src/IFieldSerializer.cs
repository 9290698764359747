/*
 * Contract for writing a Sitecore field's value and custom editor properties as JSON through a
 * Utf8JsonWriter, and for listing the field types it handles.
 */
using System.Collections.Generic;
using System.Text.Json;
using Sitecore.Data.Fields;
using Sitecore.Sites;

namespace Ixrovik;

public interface IFieldSerializer
{
	void Serialize(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext, string value);

	void SerializeCustomEditorProperties(Field field, SiteContext site, Utf8JsonWriter writer, ItemSerializationContext serializationContext);

	IEnumerable<string> GetFieldTypes();
}
