/*
 * Resolves page schemas, placeholders and field lists for a content item by handing the request to
 * the first registered schema provider that claims it, together with a content schema overlay
 * picked from the configs in the schema store. Every public entry point runs the optional
 * activation callback first, then returns an empty list, null or false for a null reference or
 * empty key. After that it walks the providers and stops at the first match. The Guid-keyed
 * methods ask every provider, while the type-keyed ones consider only providers that implement
 * ITypeKeyedSchemaProvider. The overlay is found by ranking the valid configs whose applicable
 * page types match the request, then taking the best single-mode config or merging the merge-mode
 * ones.
 */
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.ComponentProviders.SchemaProviders
{
    public class SchemaFactory
    {
        /// <summary>
        /// Held in reverse registration order, so the provider registered last is asked first.
        /// </summary>
        private readonly IList<ISchemaProvider> _schemaProviders;
        private readonly IContentSchemaStore _contentSchemas;
        /// <summary>
        /// Also switches how a reference's store is named; see StoreOf.
        /// </summary>
        private readonly Action? _ensureActive;
        /// <summary>
        /// Stamped as the TemplateId of every source reference built from a config.
        /// </summary>
        private static readonly Guid ContentSchemaTemplateGuid = Guid.Parse("e0f4b1be-36f9-47f1-bfbb-04bb53684893");

        public SchemaFactory(IEnumerable<ISchemaProvider> schemaProviders, IContentSchemaStore contentSchemas)
            : this(schemaProviders, contentSchemas, null)
        {
        }

        public SchemaFactory(IEnumerable<ISchemaProvider> schemaProviders, IContentSchemaStore contentSchemas, Action? ensureActive)
        {
            // Each lookup loop returns on the first CanHandle match, so this reversal makes later
            // registrations win: with providers [A, B] both claiming an item, B answers.
            _schemaProviders = schemaProviders.Reverse().ToList();
            _contentSchemas = contentSchemas;
            _ensureActive = ensureActive;
        }

        public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(ContentItemReference parentReference, Guid templateId, SchemaItemModel? schemaItem = null)
        {
            _ensureActive?.Invoke();

            if (parentReference == null) return new List<SchemaPlaceholder>();

            foreach (var provider in _schemaProviders)
            {
                if (provider.CanHandle(parentReference, templateId))
                {
                    // A caller-supplied schema item skips the lookup. Otherwise the store is read
                    // only after some provider has claimed the item.
                    var schema = schemaItem ?? GetContentSchemaForTemplate(StoreOf(parentReference), templateId);
                    // Keeps one field memo for the whole placeholder walk, so repeated field reads
                    // for the same store, type and sources are built once. Disposing the scope on
                    // return clears the memo.
                    using (SchemaProviderBase.BeginSchemaFieldsMemoScope())
                    {
                        return provider.GetAllPlaceholdersForPageTemplate(parentReference, templateId, schema);
                    }
                }
            }
            return new List<SchemaPlaceholder>();
        }

        public List<SchemaField> GetSchemaFields(ContentItemReference pageReference, Guid fieldsTemplateId)
        {
            _ensureActive?.Invoke();

            if (pageReference == null || fieldsTemplateId == Guid.Empty) return new List<SchemaField>();

            foreach (var provider in _schemaProviders)
            {
                // The claim is tested against the page's own template, while both the overlay and
                // the fields are resolved for fieldsTemplateId. This overload takes no schema
                // item, so the lookup always runs.
                if (provider.CanHandle(pageReference, pageReference.TemplateId))
                {
                    var schema = GetContentSchemaForTemplate(StoreOf(pageReference), fieldsTemplateId);
                    return provider.GetSchemaFields(pageReference, fieldsTemplateId, schema);
                }
            }
            return new List<SchemaField>();
        }

        public PageSchema? GetPageSchema(ContentItemReference parentReference, Guid templateId, SchemaItemModel? schemaItem = null)
        {
            _ensureActive?.Invoke();

            if (parentReference == null) return null;

            foreach (var provider in _schemaProviders)
            {
                if (provider.CanHandle(parentReference, templateId))
                {
                    var schema = schemaItem ?? GetContentSchemaForTemplate(StoreOf(parentReference), templateId);
                    return provider.GetSchemaForPageTemplate(parentReference, templateId, schema);
                }
            }
            return null;
        }

        // Type-keyed counterparts: only providers implementing ITypeKeyedSchemaProvider answer here,
        // and the content schema is resolved per type key via GetContentSchemaForType.
        public PageSchema? GetPageSchema(ContentItemReference parentReference, string typeKey, SchemaItemModel? schemaItem = null)
        {
            _ensureActive?.Invoke();

            if (parentReference == null || string.IsNullOrEmpty(typeKey)) return null;

            foreach (var provider in _schemaProviders)
            {
                // Providers that lack the type-keyed interface are skipped even when they could
                // handle the Guid form.
                if (provider is ITypeKeyedSchemaProvider typeKeyed && typeKeyed.CanHandle(parentReference, typeKey))
                {
                    var schema = schemaItem ?? GetContentSchemaForType(StoreOf(parentReference), typeKey);
                    return typeKeyed.GetSchemaForPageTemplate(parentReference, typeKey, schema);
                }
            }
            return null;
        }

        public List<SchemaField> GetSchemaFields(ContentItemReference pageReference, string typeKey)
        {
            _ensureActive?.Invoke();

            if (pageReference == null || string.IsNullOrEmpty(typeKey)) return new List<SchemaField>();

            foreach (var provider in _schemaProviders)
            {
                if (provider is ITypeKeyedSchemaProvider typeKeyed && typeKeyed.CanHandle(pageReference, typeKey))
                {
                    // Unlike the other type-keyed methods, this overload always looks the overlay
                    // up, because no caller schema is accepted.
                    var schema = GetContentSchemaForType(StoreOf(pageReference), typeKey);
                    return typeKeyed.GetSchemaFields(pageReference, typeKey, schema);
                }
            }
            return new List<SchemaField>();
        }

        public List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(ContentItemReference parentReference, string typeKey, SchemaItemModel? schemaItem = null)
        {
            _ensureActive?.Invoke();

            if (parentReference == null || string.IsNullOrEmpty(typeKey)) return new List<SchemaPlaceholder>();

            foreach (var provider in _schemaProviders)
            {
                if (provider is ITypeKeyedSchemaProvider typeKeyed && typeKeyed.CanHandle(parentReference, typeKey))
                {
                    var schema = schemaItem ?? GetContentSchemaForType(StoreOf(parentReference), typeKey);
                    // Same memo scoping as the Guid placeholder overload.
                    using (SchemaProviderBase.BeginSchemaFieldsMemoScope())
                    {
                        return typeKeyed.GetAllPlaceholdersForPageTemplate(parentReference, typeKey, schema);
                    }
                }
            }
            return new List<SchemaPlaceholder>();
        }

        /// <summary>
        /// Whether any registered type-keyed provider claims the (page, type key) pair.
        /// </summary>
        public bool AnswersFor(ContentItemReference pageReference, string pageTypeKey)
        {
            _ensureActive?.Invoke();

            if (pageReference == null || string.IsNullOrEmpty(pageTypeKey)) return false;

            foreach (var provider in _schemaProviders)
            {
                // Only a claim is tested, so no schema lookup or field read happens here.
                if (provider is ITypeKeyedSchemaProvider typeKeyed && typeKeyed.CanHandle(pageReference, pageTypeKey))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fields from the first type-keyed provider that claims the page; empty when none does.
        /// </summary>
        public List<SchemaField> GetSchemaFields(ContentItemReference pageReference, string pageTypeKey, string fieldsTypeKey, SchemaItemModel schemaItem)
        {
            return GetSchemaFieldsOrNull(pageReference, pageTypeKey, fieldsTypeKey, schemaItem) ?? new List<SchemaField>();
        }

        /// <summary>
        /// Fields from the first type-keyed provider that claims the page, or null when no provider answers.
        /// </summary>
        public List<SchemaField>? GetSchemaFieldsOrNull(ContentItemReference pageReference, string pageTypeKey, string fieldsTypeKey, SchemaItemModel schemaItem)
        {
            _ensureActive?.Invoke();

            // Null is kept for "no provider answered", so the empty-list wrapper above can differ
            // from this one. The caller's schema item is passed through as is, without any store
            // lookup.
            if (pageReference == null || string.IsNullOrEmpty(pageTypeKey) || string.IsNullOrEmpty(fieldsTypeKey)) return null;

            foreach (var provider in _schemaProviders)
            {
                if (provider is ITypeKeyedSchemaProvider typeKeyed && typeKeyed.CanHandle(pageReference, pageTypeKey))
                {
                    // A provider that returns null gets an empty list, so null never means that a
                    // provider answered.
                    return typeKeyed.GetSchemaFields(pageReference, fieldsTypeKey, schemaItem) ?? new List<SchemaField>();
                }
            }
            return null;
        }

        /// <summary>
        /// The content schema resolved for one type key, or null when the store or type key is missing.
        /// </summary>
        public SchemaItemModel? GetSchemaItemForType(string storeId, string typeKey)
        {
            _ensureActive?.Invoke();
            // The store id is rejected when blank or whitespace, but the type key only when null
            // or empty.
            return string.IsNullOrWhiteSpace(storeId) || string.IsNullOrEmpty(typeKey)
                ? null
                : GetContentSchemaForType(storeId, typeKey);
        }

        private SchemaItemModel? GetContentSchemaForType(string storeId, string typeKey)
        {
            // A config applies when any of its applicable type ids is the requested type key
            // itself or a type it inherits from, in that store. A null model never applies.
            return GetContentSchemaForTemplate(schema => schema != null &&
                schema.ApplicablePageTemplateIds.Any(typeId => ContractTypes.IsOrInherits(storeId, typeKey, typeId)));
        }

        private string StoreOf(ContentItemReference reference)
        {
            // With an activation callback, the reference's StoreId is used. Without one, its
            // database name is used, falling back to "master".
            return _ensureActive != null ? reference.StoreId : DatabaseName(reference.DatabaseName);
        }

        private string? DatabaseName(string? databaseName)
        {
            // Returns the name unchanged when the callback is set or the name is non-empty. For
            // example, with no callback and a null name, the result is "master".
            return _ensureActive != null || !string.IsNullOrEmpty(databaseName) ? databaseName : "master";
        }

        private SchemaItemModel? GetContentSchemaForTemplate(string? databaseName, Guid templateId)
        {
            // The resolved name is used as the store for the inheritance check in
            // AppliesToTemplate.
            return GetContentSchemaForTemplate(schema => AppliesToTemplate(schema, templateId, databaseName));
        }

        private SchemaItemModel? GetContentSchemaForTemplate(Func<SchemaItemModel, bool> appliesToTemplate)
        {
            // Any exception, whether from the store, from building a model or from the predicate,
            // is turned into null, which means no overlay.
            try
            {
                // All configs are read on every lookup; nothing is cached here.
                var configs = _contentSchemas.GetAll();
                if (configs == null || !configs.Any()) return null;

                // Each config keeps its position in the store order for tie-breaking. Null configs
                // and models that are not valid are dropped.
                var models = configs.Select((config, index) => new { Model = CreateSchemaItemModel(config), Index = index }).Where(x => x.Model?.IsValid ?? false).ToList();
                // Candidates are the configs that match the template plus those with no applicable
                // page templates. They are ranked by priority, highest first, then matches before
                // generic configs, then store order. For example, a generic config with priority 5
                // outranks a matching one with priority 0.
                var candidates = models
                    .Where(x => appliesToTemplate(x.Model) || !x.Model.HasApplicablePageTemplates())
                    .Select(x => new { x.Model, x.Index, IsTemplateMatch = appliesToTemplate(x.Model), Priority = x.Model.GetResolutionPriority() })
                    .OrderByDescending(x => x.Priority)
                    .ThenByDescending(x => x.IsTemplateMatch)
                    .ThenBy(x => x.Index)
                    .ToList();

                // When nothing matches and nothing is generic, the first valid config in store
                // order is used anyway. This is null only when no valid config exists.
                if (!candidates.Any())
                {
                    return models.Select(x => x.Model).FirstOrDefault();
                }

                // The highest-ranked non-merge candidate wins outright, and any merge-mode
                // candidates ranked above it are ignored. Candidates are merged only when all of
                // them are in merge mode.
                var singleMode = candidates.FirstOrDefault(x => !x.Model.IsMergeMode());
                if (singleMode != null)
                {
                    return singleMode.Model;
                }

                var mergedModel = MergeSchemaModels(candidates.Select(x => x.Model));
                // The merge yields null only when no candidate is valid, and then the top
                // candidate is returned as is.
                return mergedModel ?? candidates.First().Model;
            }
            catch
            {
                return null;
            }
        }

        private static SchemaItemModel? CreateSchemaItemModel(ContentSchemaConfig config)
        {
            // A null config becomes null here, and the IsValid filter in the caller then drops it.
            if (config == null) return null;

            return new SchemaItemModel
            {
                Sources = new List<ContentItemReference>
                {
                    new ContentItemReference
                    {
                        // Each source reference carries the config id, its key as the name, the
                        // fixed schema template id and the store "master".
                        Id = config.Id!.Value,
                        Name = config.Key,
                        TemplateId = ContentSchemaTemplateGuid,
                        DatabaseName = "master"
                    }
                },
                AddFieldIds = (config.AddFieldIds ?? new List<Guid>()).Distinct().ToList(),
                RemoveFieldIds = (config.RemoveFieldIds ?? new List<Guid>()).Distinct().ToList(),
                ComponentTypeIds = (config.ComponentTypeIds ?? new List<Guid>()).Distinct().ToList(),
                ApplicablePageTemplateIds = (config.ApplicablePageTemplateIds ?? new List<Guid>()).Distinct().ToList(),
                ResolutionMode = config.ResolutionMode,
                ResolutionPriority = config.ResolutionPriority ?? 0
            };
        }

        private static SchemaItemModel? MergeSchemaModels(IEnumerable<SchemaItemModel> models)
        {
            // Validity is checked again, and a null sequence counts as empty.
            var materialized = (models?.Where(model => model?.IsValid ?? false).ToList()) ?? new List<SchemaItemModel>();
            if (materialized.Count == 0)
            {
                return null;
            }

            // Sources are concatenated in ranked order without de-duplication; the memo keys built
            // from a schema item follow that order. The id lists are unioned, the mode is set to
            // "Merge" and the priority becomes the highest among the inputs.
            return new SchemaItemModel
            {
                Sources = materialized.SelectMany(model => model.Sources).ToList(),
                AddFieldIds = materialized.SelectMany(model => model.AddFieldIds).Distinct().ToList(),
                RemoveFieldIds = materialized.SelectMany(model => model.RemoveFieldIds).Distinct().ToList(),
                ComponentTypeIds = materialized.SelectMany(model => model.ComponentTypeIds).Distinct().ToList(),
                ApplicablePageTemplateIds = materialized.SelectMany(model => model.ApplicablePageTemplateIds).Distinct().ToList(),
                ResolutionMode = "Merge",
                ResolutionPriority = materialized.Max(model => model.ResolutionPriority)
            };
        }

        private bool AppliesToTemplate(SchemaItemModel schema, Guid pageTemplateId, string? storeId)
        {
            if (schema == null) return false;

            // True when the page template is, or inherits from, any listed page type; an empty
            // list never applies.
            foreach (var pageTypeId in schema.ApplicablePageTemplateIds)
            {
                if (ContractTypes.IsOrInherits(storeId, pageTemplateId, pageTypeId)) return true;
            }
            return false;
        }
    }
}
