/*
 * Schema provider keyed by content reference and type key: reports whether it handles a pair, and
 * yields placeholders, fields and the page schema for a schema item.
 */
using System.Collections.Generic;

namespace Ixrovik.ComponentProviders.SchemaProviders;

public interface ITypeKeyedSchemaProvider
{
    bool CanHandle(ContentItemReference parentItem, string typeKey);
    List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(ContentItemReference parentItem, string typeKey, SchemaItemModel schemaItem);
    List<SchemaField> GetSchemaFields(ContentItemReference contextItem, string typeKey, SchemaItemModel schemaItem);
    PageSchema GetSchemaForPageTemplate(ContentItemReference parentItem, string typeKey, SchemaItemModel schemaItem);
}
