/*
 * Chooses a schema provider and a content schema for a page template, then hands placeholder,
 * field or whole-page schema requests to that provider. Providers are kept in reverse of the
 * injected order. Each public method asks them in that order and uses the first one whose
 * CanHandle returns true. If none matches, list results are empty and GetPageSchema returns null.
 * The content schema comes from the caller, from a lookup by name, or from
 * GetContentSchemaForTemplate. That method ranks the configured schema items by priority, template
 * match and original position. Nothing changes after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Items;
using Sitecore.Data.LanguageFallback;

namespace Ixrovik.ComponentProviders.SchemaProviders
{
    public class SchemaFactory
    {
        private readonly IList<ISchemaProvider> _schemaProviders;
        private readonly IxrovikSettings _ixrovikSettings;
        
        public SchemaFactory(IEnumerable<ISchemaProvider> schemaProviders, IxrovikSettings ixrovikSettings)
        {
            // Reversing means the provider registered last is asked first, so later registrations
            // win when several providers can handle the same item.
            _schemaProviders = schemaProviders.Reverse().ToList();
            _ixrovikSettings = ixrovikSettings;
        }
        
        public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(Item parentItem, Sitecore.Data.ID templateId, SchemaItemModel schemaItem = null)
        {
            foreach (var schemaProvider in _schemaProviders)
            {
                if (schemaProvider.CanHandle(parentItem, templateId))
                {
                    var contentSchema = schemaItem ?? GetContentSchemaForTemplate(parentItem, templateId);
                    return schemaProvider.GetAllPlaceholdersForPageTemplate(parentItem, templateId, contentSchema);
                }
            }
            return new List<SchemaPlaceholder>();
        }
        
        public List<SchemaField> GetSchemaFields(Item pageItem, TemplateItem template)
        {
            if (pageItem == null || template == null)
            {
                return new List<SchemaField>();
            }
            
            foreach (var schemaProvider in _schemaProviders)
            {
                // The provider is chosen by the page item's own template, while the schema below
                // is resolved against the template argument's ID.
                if (schemaProvider.CanHandle(pageItem, pageItem.TemplateID))
                {
                    var contentSchema = GetContentSchemaForTemplate(pageItem, template.ID);
                    return schemaProvider.GetSchemaFields(template, contentSchema);
                }
            }
            
            return new List<SchemaField>();
        }

        /// <summary>
        /// Gets the schema fields for a template using a contextually resolved schema (default + overrides)
        /// </summary>
        public List<SchemaField> GetSchemaFields(Item pageItem, TemplateItem template, SchemaItemModel schemaItem)
        {
            if (pageItem == null || template == null)
            {
                return new List<SchemaField>();
            }

            foreach (var schemaProvider in _schemaProviders)
            {
                if (schemaProvider.CanHandle(pageItem, pageItem.TemplateID))
                {
                    // The caller's schema is passed through as given, with no validity check and
                    // no fallback resolution.
                    return schemaProvider.GetSchemaFields(template, schemaItem);
                }
            }

            return new List<SchemaField>();
        }
        
        private SchemaItemModel GetContentSchemaForTemplate(Item contextItem, Sitecore.Data.ID templateId)
        {
            // Any exception during lookup or ranking yields null, the same result as when no
            // schemas are configured.
            try
            {
                var schemas = _ixrovikSettings.GetContentSchemas(contextItem);
                if (schemas == null || !schemas.Any())
                {
                    return null;
                }

                // The original position in the settings list is kept as the last tie-breaker; null
                // or invalid models are dropped here.
                var schemaCandidates = schemas.Select((item, index) => new { Item = item, Index = index })
                                            .Select(x => new { Model = SchemaItemModel.FromItem(x.Item), x.Index })
                                            .Where(x => x.Model?.IsValid == true)
                                            .ToList();

                // Schemas with no applicable templates count as global and are kept. Example: A
                // (priority 0, matches template, Override) and B (priority 5, global, Merge) rank
                // B then A, while C (priority 5, restricted to other templates) is excluded.
                var scored = schemaCandidates
                    .Where(x => x.Model.AppliesToTemplate(templateId) || !x.Model.HasApplicablePageTemplates())
                    .Select(x => new { x.Model, x.Index, IsTemplateMatch = x.Model.AppliesToTemplate(templateId), Priority = x.Model.GetResolutionPriority() })
                    .OrderByDescending(x => x.Priority)
                    .ThenByDescending(x => x.IsTemplateMatch)
                    .ThenBy(x => x.Index)
                    .ToList();

                // When nothing applies, the first valid candidate is returned even if it is
                // restricted to other templates; with no candidates the result is null.
                if (!scored.Any())
                {
                    return schemaCandidates.Select(x => x.Model).FirstOrDefault();
                }

                // The highest-ranked non-merge schema wins outright, so in the example above A is
                // returned even though B ranks higher.
                var primary = scored.FirstOrDefault(x => !x.Model.IsMergeMode());
                if (primary != null)
                {
                    return primary.Model;
                }

                // When every ranked schema is in merge mode, they are combined in ranked order, so
                // the earlier-ranked items supply scalar field values first.
                var merged = SchemaItemModel.FromItems(scored.Select(x => x.Model.Item));
                return merged ?? scored.First().Model;
            }
            catch
            {
                return null;
            }
        }

        public SchemaItemModel GetSchemaItemForTemplate(Item contextItem, Sitecore.Data.ID templateId)
        {
            return GetContentSchemaForTemplate(contextItem, templateId);
        }

        public SchemaItemModel GetContentSchemaByName(Item contextItem, string schemaName)
        {
            try
            {
                // An empty name falls back to default resolution against the context item's own
                // template.
                if (string.IsNullOrEmpty(schemaName))
                {
                    return GetContentSchemaForTemplate(contextItem, contextItem.TemplateID);
                }

                var schemas = _ixrovikSettings.GetContentSchemas(contextItem);
                // Matching is case-insensitive and the first match wins; the result wraps just
                // that one item, bypassing priority, template matching and merging.
                var schemaItem = schemas.FirstOrDefault(s => 
                    string.Equals(s.Name, schemaName, StringComparison.InvariantCultureIgnoreCase));

                if (schemaItem != null)
                {
                    return SchemaItemModel.FromItem(schemaItem);
                }

                // Fall back to default schema resolution
                return GetContentSchemaForTemplate(contextItem, contextItem.TemplateID);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the schema fields for a template using a specific schema name
        /// </summary>
        public List<SchemaField> GetSchemaFields(Item pageItem, TemplateItem template, string schemaName)
        {
            if (pageItem == null || template == null)
            {
                return new List<SchemaField>();
            }

            foreach (var schemaProvider in _schemaProviders)
            {
                if (schemaProvider.CanHandle(pageItem, pageItem.TemplateID))
                {
                    var contentSchema = GetContentSchemaByName(pageItem, schemaName);
                    // A missing or invalid named schema falls back to the two-argument overload,
                    // which resolves by template.ID and scans the providers again.
                    if (contentSchema?.IsValid == true)
                    {
                        return schemaProvider.GetSchemaFields(template, contentSchema);
                    }
                    else
                    {
                        // Fall back to default
                        return GetSchemaFields(pageItem, template);
                    }
                }
            }

            return new List<SchemaField>();
        }

        /// <summary>
        /// Unlike the list-returning methods, this returns null when no provider can handle the
        /// template.
        /// </summary>
        public PageSchema GetPageSchema(Item parentItem, Sitecore.Data.ID templateId, SchemaItemModel schemaItem = null)
        {
            foreach (var schemaProvider in _schemaProviders)
            {
                if (schemaProvider.CanHandle(parentItem, templateId))
                {
                    var contentSchema = schemaItem ?? GetContentSchemaForTemplate(parentItem, templateId);
                    return schemaProvider.GetSchemaForPageTemplate(parentItem, templateId, contentSchema);
                }
            }
            return null;
        }
    }
}
