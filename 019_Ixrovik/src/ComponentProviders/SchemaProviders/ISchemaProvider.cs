/*
 * Declares a schema source for page templates. CanHandle says whether it applies to a parent item
 * and template, and the other methods return template fields, page placeholders or a full page
 * schema, each taking a schema item model.
 */
using Ixrovik.ComponentProviders;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using System.Collections.Generic;
using Sitecore.Data.Fields;
using Sitecore;

namespace Ixrovik.ComponentProviders.SchemaProviders;

public interface ISchemaProvider
{
    List<SchemaField> GetSchemaFields(TemplateItem template, SchemaItemModel schemaItem);
    List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(Item parentItem, ID pageTemplateId, SchemaItemModel schemaItem);
    bool CanHandle(Item parentItem, ID templateId);
    PageSchema GetSchemaForPageTemplate(Item parentItem, ID pageTemplateId, SchemaItemModel schemaItem);
}
