/*
 * Declares a schema source for page templates. CanHandle takes the same parent item and template
 * id pair that the field, placeholder and page schema reads take, and those reads also take a
 * SchemaItemModel.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.ComponentProviders.SchemaProviders;

public interface ISchemaProvider
{
    List<SchemaField> GetSchemaFields(ContentItemReference contextItem, Guid templateId, SchemaItemModel schemaItem);
    List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(
        ContentItemReference parentItem,
        Guid pageTemplateId,
        SchemaItemModel schemaItem);
    bool CanHandle(ContentItemReference parentItem, Guid templateId);
    PageSchema GetSchemaForPageTemplate(
        ContentItemReference parentItem,
        Guid pageTemplateId,
        SchemaItemModel schemaItem);
}
