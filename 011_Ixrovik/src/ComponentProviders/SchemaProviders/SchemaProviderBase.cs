using System.Text;
using Ixrovik.ComponentProviders;
using Ixrovik.Utils;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders.SchemaProviders
{
    public abstract class SchemaProviderBase : ISchemaProvider, ITypeKeyedSchemaProvider
    {
        protected readonly IxrovikSettings _ixrovikSettings;

        // Per-thread memo for schema-field reads keyed on store, type and assigned overlay sources.
        // Only active inside BeginSchemaFieldsMemoScope, so nothing is shared across threads.
        [ThreadStatic]
        private static Dictionary<string, List<SchemaField>>? _schemaFieldsMemo;

        public abstract List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(ContentItemReference parentItem, Guid pageTemplateId, SchemaItemModel schemaItem);

        public abstract bool CanHandle(ContentItemReference parentItem, Guid templateId);

        protected SchemaProviderBase(IxrovikSettings ixrovikSettings)
        {
            _ixrovikSettings = ixrovikSettings;
        }

        /// <summary>
        /// Opens a thread-scoped memo for schema-field reads. Dispose (use `using`) at the end of the
        /// logical operation; nesting is a no-op so an outer scope's memo is never cleared by an inner begin.
        /// </summary>
        public static IDisposable BeginSchemaFieldsMemoScope()
        {
            // An inner begin returns a scope whose Dispose does nothing, so the outer memo
            // survives until the outermost scope is disposed.
            if (_schemaFieldsMemo != null) return NullScope.Instance;
            _schemaFieldsMemo = new Dictionary<string, List<SchemaField>>(StringComparer.Ordinal);
            return new MemoScope();
        }

        private sealed class MemoScope : IDisposable
        {
            /// <summary>
            /// Clears the memo for the current thread only; disposing on another thread would leave
            /// this thread's memo open.
            /// </summary>
            public void Dispose() => _schemaFieldsMemo = null;
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new NullScope();
            public void Dispose() { }
        }

        /// <summary>
        /// Computes (or returns a defensive copy of the memoised) field list for the thread-scoped
        /// memo. With no active scope there is no memo and the builder runs directly. The memoised
        /// list is stored defensively so mutating a returned instance can never poison the cached value.
        /// </summary>
        protected static List<SchemaField> Memoized(string key, Func<List<SchemaField>> build)
        {
            var memo = _schemaFieldsMemo;
            if (memo == null)
            {
                return build();
            }
            if (memo.TryGetValue(key, out var cached))
            {
                // A fresh copy on each hit, so a caller adding or removing items never changes
                // what later hits return.
                return new List<SchemaField>(cached);
            }
            var built = build();
            // The stored list is a copy of the one returned, so the first caller's edits do not
            // reach the memo either.
            memo[key] = new List<SchemaField>(built);
            return built;
        }

        /// <summary>
        /// Memo key builder for a template id, using its braced form.
        /// </summary>
        protected static string BuildMemoKey(string? databaseName, Guid templateId, SchemaItemModel? schemaItem)
            => BuildMemoKey(databaseName, ContentIdFormat.Braced(templateId), schemaItem);

        /// <summary>
        /// Memo key builder for a type key; the ids of a valid schema item's sources are appended in order.
        /// </summary>
        protected static string BuildMemoKey(string? databaseName, string typeKey, SchemaItemModel? schemaItem)
        {
            // The key is store|type followed by each source id, for example "web|article|id1|id2";
            // an invalid or null overlay adds nothing, so it shares the key of no overlay.
            var key = new StringBuilder(128);
            key.Append(databaseName).Append('|').Append(typeKey);
            if (schemaItem?.IsValid == true)
            {
                foreach (var source in schemaItem.Sources)
                {
                    key.Append('|').Append(source.Id);
                }
            }
            return key.ToString();
        }

        public List<SchemaField> GetSchemaFields(string storeId, Ixrovik.Content.Contracts.ContentTypeView type, SchemaItemModel schemaItem)
        {
            if (type == null)
            {
                return new List<SchemaField>();
            }
            return Memoized(BuildMemoKey(storeId, type.TypeKey, schemaItem), () => BuildSchemaFields(type, schemaItem));
        }

        private static List<SchemaField> BuildSchemaFields(Ixrovik.Content.Contracts.ContentTypeView type, SchemaItemModel schemaItem)
        {
            HashSet<Guid>? addFieldIds = null;
            HashSet<Guid>? removeFieldIds = null;

            if (schemaItem?.IsValid == true)
            {
                addFieldIds = new HashSet<Guid>(schemaItem.GetAddFieldIds());
                removeFieldIds = new HashSet<Guid>(schemaItem.GetRemoveFieldIds());
            }

            var fields = new List<SchemaField>();
            var materializedFieldIds = new HashSet<Guid>();
            foreach (var field in type.Fields)
            {
                // A field enumerated more than once is carried once; the first position wins.
                if (!materializedFieldIds.Add(field.FieldId))
                {
                    continue;
                }
                if (!IsFieldIncluded(field.Name, field.FieldId, addFieldIds, removeFieldIds))
                {
                    continue;
                }
                fields.Add(new SchemaField
                {
                    Id = ContentIdFormat.Braced(field.FieldId),
                    Name = field.Name,
                    Type = field.NativeType
                });
            }
            return fields;
        }

        /// <summary>
        /// Returns whether a field should be included in schema output based on naming convention
        /// and explicit overlay decisions. Fields whose name begins with '_' are excluded by
        /// default; callers may pass add/remove id sets to override that default.
        /// </summary>
        protected static bool IsFieldIncluded(string fieldName, Guid fieldId, HashSet<Guid>? addFieldIds, HashSet<Guid>? removeFieldIds)
        {
            // Removal is checked after addition, so a field id listed in both sets is excluded;
            // removal also hides fields without a leading underscore.
            var included = !fieldName.StartsWith("_", StringComparison.Ordinal);

            if (!included && addFieldIds != null && addFieldIds.Contains(fieldId))
            {
                included = true;
            }
            if (included && removeFieldIds != null && removeFieldIds.Contains(fieldId))
            {
                included = false;
            }
            return included;
        }

        /// <summary>
        /// The store a reference reads from: its explicit <c>StoreId</c>, else the store named by
        /// its <c>DatabaseName</c>.
        /// </summary>
        protected static string? StoreOf(ContentItemReference? reference)
        {
            if (reference == null)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(reference.StoreId))
            {
                return reference.StoreId;
            }
            return ContractBrowseTree.StoreIdNamed(reference.DatabaseName);
        }

        /// <summary>
        /// The reference's store when that store holds the referenced item (at the given language
        /// and version when both are set); null otherwise.
        /// </summary>
        protected static string? ServedStoreOf(ContentItemReference? reference)
        {
            if (reference == null || reference.Id == Guid.Empty)
            {
                return null;
            }

            var requested = StoreOf(reference);
            if (string.IsNullOrWhiteSpace(requested))
            {
                return null;
            }

            var language = string.IsNullOrWhiteSpace(reference.Language) ? null : reference.Language;

            // A specific version is checked only when both language and a positive version are
            // set; otherwise the item is looked up by language alone, or with no language.
            var described = language != null && reference.Version > 0
                ? ContractBrowseTree.DescribeAt(ContractBrowseTree.CoordinateAt(requested, reference.Id, language, reference.Version)) != null
                : ContractBrowseTree.Describe(requested, reference.Id, language) != null;

            return described ? requested : null;
        }

        public virtual List<SchemaField> GetSchemaFields(ContentItemReference contextItem, Guid templateId, SchemaItemModel schemaItem)
        {
            var servedStoreId = ServedStoreOf(contextItem);
            if (servedStoreId == null) return new List<SchemaField>();

            var typeKey = ContractTypes.KeyOf(servedStoreId, templateId);
            return typeKey != null ? FieldsOfType(servedStoreId, typeKey, schemaItem) : new List<SchemaField>();
        }

        public virtual PageSchema GetSchemaForPageTemplate(ContentItemReference parentItem, Guid pageTemplateId, SchemaItemModel schemaItem)
        {
            var servedStoreId = ServedStoreOf(parentItem);
            // Throws ArgumentNullException both when the reference is null and when its store does
            // not hold the item.
            if (servedStoreId == null) throw new ArgumentNullException(nameof(parentItem));

            var typeKey = ContractTypes.KeyOf(servedStoreId, pageTemplateId);
            // A template id with no type key is still accepted if the store describes an item with
            // that id; the page then gets placeholders but no page fields.
            if (typeKey == null && ContractBrowseTree.Describe(servedStoreId, pageTemplateId, null) == null)
                throw new ArgumentNullException(nameof(pageTemplateId));

            // Placeholders and page fields are built in one memo scope so field lists read by both
            // are shared.
            using (BeginSchemaFieldsMemoScope())
            {
                return new PageSchema
                {
                    Placeholders = GetAllPlaceholdersForPageTemplate(parentItem, pageTemplateId, schemaItem),
                    PageFields = typeKey == null ? new List<SchemaField>() : FieldsOfType(servedStoreId, typeKey, schemaItem)
                };
            }
        }

        // ITypeKeyedSchemaProvider defaults: claims nothing, so only providers that override these
        // answer type-keyed requests.
        public virtual bool CanHandle(ContentItemReference parentItem, string typeKey) => false;

        public virtual List<SchemaPlaceholder> GetAllPlaceholdersForPageTemplate(ContentItemReference parentItem, string typeKey, SchemaItemModel schemaItem)
            => new List<SchemaPlaceholder>();

        public virtual List<SchemaField> GetSchemaFields(ContentItemReference contextItem, string typeKey, SchemaItemModel schemaItem)
        {
            var servedStoreId = ServedStoreOf(contextItem);
            if (servedStoreId == null || string.IsNullOrEmpty(typeKey)) return new List<SchemaField>();
            return FieldsOfType(servedStoreId, typeKey, schemaItem);
        }

        /// <summary>
        /// Page schema for a content type named by its type key; null when the key is empty or
        /// names no type in the served store.
        /// </summary>
        public virtual PageSchema? GetSchemaForPageTemplate(ContentItemReference parentItem, string typeKey, SchemaItemModel schemaItem)
        {
            var servedStoreId = ServedStoreOf(parentItem);
            if (servedStoreId == null) throw new ArgumentNullException(nameof(parentItem));
            // Unlike the Guid overload, an unknown type key returns null rather than throwing.
            if (string.IsNullOrEmpty(typeKey) || ContractTypes.TypeByKey(servedStoreId, typeKey) == null) return null;

            using (BeginSchemaFieldsMemoScope())
            {
                return new PageSchema
                {
                    Placeholders = GetAllPlaceholdersForPageTemplate(parentItem, typeKey, schemaItem),
                    PageFields = FieldsOfType(servedStoreId, typeKey, schemaItem)
                };
            }
        }

        private List<SchemaField> FieldsOfType(string storeId, string typeKey, SchemaItemModel schemaItem)
            => GetSchemaFields(storeId, ContractTypes.TypeByKey(storeId, typeKey), schemaItem);
    }
}
