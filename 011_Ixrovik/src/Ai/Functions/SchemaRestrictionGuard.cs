/*
 * Decides whether content fields and component types are allowed by the content schema that
 * applies to a page, and filters candidate lists down to the allowed entries. Field checks first
 * find a schema context page for the item, then ask the schema factory for that page's fields for
 * the item's type; a null result means no schema restriction applies. Component checks build a
 * SchemaComponentRestrictionState from the schema item's global component-type ids and from
 * placeholder rules. Each placeholder rule is matched to the requested placeholder key through a
 * set of name aliases. Allow/deny decisions return an error message; filters return a new list
 * with null entries removed.
 */
using System.Text.RegularExpressions;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;

public class SchemaRestrictionGuard : ISchemaRestrictionGuard
{
    /// <summary>
    /// Matches a dynamic placeholder leaf: a name, an optional "controller-" segment, a GUID with
    /// or without braces, and a numeric suffix. For "main-{guid}-0" the lazy name group captures
    /// "main" and the id group captures "{guid}".
    /// </summary>
    private static readonly Regex DynamicPlaceholderLeafRegex = new(
        @"^(?<name>.+?)-(?:controller-)?(?<id>\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?)-\d+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only the dynamic tail of the same shape, anchored at the end, so replacing it with
    /// an empty string leaves the bare placeholder name.
    /// </summary>
    private static readonly Regex DynamicPlaceholderSuffixRegex = new(
        @"-(?:controller-)?\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?-\d+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly SchemaFactory _schemaFactory;
    private readonly IPageItemLookup _pageItemLookup;

    public SchemaRestrictionGuard(SchemaFactory schemaFactory, IPageItemLookup pageItemLookup)
    {
        _schemaFactory = schemaFactory;
        _pageItemLookup = pageItemLookup;
    }

    /// <summary>
    /// A missing item or field is denied with an error. A null restriction, meaning no schema
    /// context page, type or schema fields were found, allows the field.
    /// </summary>
    public bool IsFieldAllowed(ContentItemDescriptor targetItem, ContentFieldDescriptor targetField, out string error)
    {
        error = null;
        if (targetItem == null || targetField == null)
        {
            error = "Target item or field is missing.";
            return false;
        }

        var restriction = GetFieldRestriction(targetItem);
        if (restriction == null || restriction.AllowedFields.Contains(targetField))
            return true;

        error = BuildFieldNotAllowedError(targetField, restriction);
        return false;
    }

    /// <summary>
    /// Null entries are dropped first, so the result never holds nulls, even when no restriction
    /// applies. With no restriction the whole cleaned list is returned.
    /// </summary>
    public List<ContentFieldDescriptor> FilterAllowedFields(ContentItemDescriptor targetItem, IEnumerable<ContentFieldDescriptor> fields)
    {
        var source = (fields == null ? null : fields.Where(x => x != null).ToList()) ?? new List<ContentFieldDescriptor>();
        if (source.Count == 0)
            return source;

        var restriction = GetFieldRestriction(targetItem);
        if (restriction == null)
            return source;

        return source.Where(restriction.AllowedFields.Contains).ToList();
    }

    /// <summary>
    /// Used when only the item's coordinates and type key are known. An empty store id or item id
    /// skips schema resolution and returns the cleaned input unchanged.
    /// </summary>
    public List<ContentFieldDescriptor> FilterAllowedFields(string storeId, Guid itemId, string locale, int version, string targetTypeKey, IEnumerable<ContentFieldDescriptor> fields)
    {
        var source = (fields == null ? null : fields.Where(x => x != null).ToList()) ?? new List<ContentFieldDescriptor>();
        if (source.Count == 0 || string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
            return source;

        ContentTypeView targetType;
        // Any exception from the type lookup is treated like an unknown type, which leaves the
        // fields unrestricted.
        try
        {
            targetType = ContractTypes.TypeByKey(storeId, targetTypeKey);
        }
        catch
        {
            targetType = null;
        }

        // Guid.Empty is passed as the target type id because no id is available here; that id only
        // feeds the error text, which this filter never builds.
        var restriction = targetType == null ? null : GetFieldRestriction(storeId, itemId, locale, version, targetType, Guid.Empty);
        if (restriction == null)
            return source;

        return source.Where(restriction.AllowedFields.Contains).ToList();
    }

    /// <summary>
    /// A null page is denied rather than allowed, unlike the filter overloads, which return their
    /// input unchanged.
    /// </summary>
    public bool IsComponentTypeAllowed(ContentItemDescriptor pageItem, string placeholderKey, Guid componentTypeId, string componentTypeName, out string error)
    {
        error = null;
        if (pageItem == null)
        {
            error = "Page item is required for schema validation.";
            return false;
        }

        return Decide(GetComponentRestriction(pageItem, placeholderKey), placeholderKey, componentTypeId, componentTypeName, out error);
    }

    public bool IsComponentTypeAllowed(ContentItemReference pageReference, string pageTypeKey, string placeholderKey, Guid componentTypeId, string componentTypeName, out string error)
    {
        error = null;
        if (pageReference == null)
        {
            error = "Page item is required for schema validation.";
            return false;
        }

        return Decide(GetComponentRestriction(pageReference, pageTypeKey, placeholderKey), placeholderKey, componentTypeId, componentTypeName, out error);
    }

    /// <summary>
    /// The order matters: no restriction at all allows everything; a placeholder with rules but no
    /// matching rule denies any component; only after that is the component itself checked against
    /// the id and name sets.
    /// </summary>
    private static bool Decide(SchemaComponentRestrictionState restriction, string placeholderKey, Guid componentTypeId, string componentTypeName, out string error)
    {
        error = null;
        if (!restriction.HasAnyRestriction)
            return true;

        if (!restriction.IsPlaceholderAllowed)
        {
            error = $"Placeholder '{placeholderKey}' is not allowed by the active content schema.";
            return false;
        }

        if (!SchemaRestrictionPolicy.IsComponentAllowed(restriction, componentTypeId, componentTypeName))
        {
            error = $"Component type '{componentTypeName}' is not allowed in placeholder '{placeholderKey}' by the active content schema.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same outcome as Decide, applied to each candidate. A placeholder with no matching rule
    /// empties the list; otherwise each option is checked by its Id and Name.
    /// </summary>
    public List<ComponentType> FilterAllowedComponentTypes(ContentItemDescriptor pageItem, string placeholderKey, IEnumerable<ComponentType> componentTypes)
    {
        var source = (componentTypes == null ? null : componentTypes.Where(x => x != null).ToList()) ?? new List<ComponentType>();
        if (source.Count == 0 || pageItem == null)
            return source;

        var restriction = GetComponentRestriction(pageItem, placeholderKey);
        if (!restriction.HasAnyRestriction)
            return source;
        if (!restriction.IsPlaceholderAllowed)
            return new List<ComponentType>();

        return source.Where(option => SchemaRestrictionPolicy.IsComponentAllowed(restriction, option.Id, option.Name)).ToList();
    }

    /// <summary>
    /// An empty page type key skips the schema lookup, so the cleaned input is returned
    /// unrestricted.
    /// </summary>
    public List<ComponentType> FilterAllowedComponentTypes(ContentItemReference pageReference, string pageTypeKey, string placeholderKey, IEnumerable<ComponentType> componentTypes)
    {
        var source = (componentTypes == null ? null : componentTypes.Where(x => x != null).ToList()) ?? new List<ComponentType>();
        if (source.Count == 0 || pageReference == null || string.IsNullOrEmpty(pageTypeKey))
            return source;

        var restriction = GetComponentRestriction(pageReference, pageTypeKey, placeholderKey);
        if (!restriction.HasAnyRestriction)
            return source;
        if (!restriction.IsPlaceholderAllowed)
            return new List<ComponentType>();

        return source.Where(option => SchemaRestrictionPolicy.IsComponentAllowed(restriction, option.Id, option.Name)).ToList();
    }

    /// <summary>
    /// Returns null, meaning unrestricted, when the item is null, no schema context page resolves,
    /// or the item's template id maps to no type.
    /// </summary>
    private FieldRestrictionState GetFieldRestriction(ContentItemDescriptor targetItem)
    {
        if (targetItem == null)
            return null;

        var schemaContextPage = ResolveSchemaContextPage(targetItem.StoreId, targetItem.Id, targetItem.LanguageName, targetItem.Version);
        if (schemaContextPage == null)
            return null;

        var targetType = ContractTypes.TypeById(targetItem.StoreId, targetItem.TemplateId);
        if (targetType == null)
            return null;

        return GetFieldRestriction(schemaContextPage, targetType, targetItem.TemplateId);
    }

    private FieldRestrictionState GetFieldRestriction(string storeId, Guid itemId, string locale, int version, ContentTypeView targetType, Guid targetTypeId)
    {
        var schemaContextPage = ResolveSchemaContextPage(storeId, itemId, locale, version);
        return schemaContextPage == null ? null : GetFieldRestriction(schemaContextPage, targetType, targetTypeId);
    }

    /// <summary>
    /// The page's stub type serves as the page template name for the schema field lookup. A null
    /// field list from the factory means no restriction; otherwise the allowed set is kept together
    /// with the context needed to explain a denial.
    /// </summary>
    private FieldRestrictionState GetFieldRestriction(ContractRow schemaContextPage, ContentTypeView targetType, Guid targetTypeId)
    {
        var pageTemplateName = schemaContextPage.Stub.Type;
        var schemaItem = _schemaFactory.GetSchemaItemForType(schemaContextPage.StoreId, targetType.TypeKey);
        var schemaFields = _schemaFactory.GetSchemaFieldsOrNull(ContractComponentReferences.ToComponentReference(schemaContextPage), pageTemplateName, targetType.TypeKey, schemaItem);
        return schemaFields == null ? null : new FieldRestrictionState(AllowedFieldSet.FromSchemaFields(schemaFields), schemaItem, schemaContextPage, targetType.Name, targetTypeId);
    }

    /// <summary>
    /// Builds a denial message naming the field, the schema sources, the context page and the
    /// target template, each with its id, so a rejected edit can be traced to the schema that
    /// caused it.
    /// </summary>
    private static string BuildFieldNotAllowedError(ContentFieldDescriptor targetField, FieldRestrictionState restriction)
    {
        string schemaDescription = DescribeSchema(restriction.SchemaItem);
        ContractRow schemaPage = restriction.SchemaContextPage;
        return $"Field '{targetField.Name}' ({targetField.Id.Braced()}) is not allowed by the active content schema. " +
               $"Schema used: {schemaDescription}. " +
               $"Schema context page: '{schemaPage.Name}' ({schemaPage.ItemId.Braced()}). " +
               $"Target template: '{restriction.TargetTypeName}' ({restriction.TargetTypeId.Braced()}).";
    }

    /// <summary>
    /// An invalid or missing schema item, or one with no non-null sources, is described as the
    /// built-in default policy. One source is shown by name and id; two or more are listed after
    /// "merged schemas".
    /// </summary>
    private static string DescribeSchema(SchemaItemModel schemaItem)
    {
        if (schemaItem?.IsValid != true)
            return "built-in default field policy (no configured content schema resolved)";

        var sources = schemaItem.Sources
            .Where(item => item != null)
            .Select(item => $"'{item.Name}' ({item.Id})")
            .ToList();

        return sources.Count switch
        {
            0 => "built-in default field policy (no configured content schema resolved)",
            1 => sources[0],
            _ => "merged schemas " + string.Join(", ", sources)
        };
    }

    private SchemaComponentRestrictionState GetComponentRestriction(ContentItemDescriptor pageItem, string placeholderKey)
    {
        return pageItem == null
            ? new SchemaComponentRestrictionState()
            : GetComponentRestriction(
                ContentItemReferences.ToContentItemReference(pageItem),
                ContractTypes.KeyOf(pageItem.StoreId, pageItem.TemplateId),
                placeholderKey);
    }

    /// <summary>
    /// Starts from a state with no restrictions and IsPlaceholderAllowed true. A null placeholder
    /// key is replaced with an empty string, which yields no aliases, so it matches no rule.
    /// </summary>
    private SchemaComponentRestrictionState GetComponentRestriction(ContentItemReference pageReference, string pageTypeKey, string placeholderKey)
    {
        var restriction = new SchemaComponentRestrictionState();
        var safePlaceholderKey = placeholderKey ?? string.Empty;
        if (pageReference == null || string.IsNullOrEmpty(pageTypeKey))
            return restriction;

        var schemaItem = _schemaFactory.GetSchemaItemForType(pageReference.StoreId, pageTypeKey);
        if (schemaItem?.IsValid == true)
        {
            // Empty ids and duplicates are dropped; the global restriction is turned on only if at
            // least one real id remains.
            var restrictedComponentTypeIds = schemaItem.GetComponentTypeIds()
                .Select(x => x)
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();

            if (restrictedComponentTypeIds.Count > 0)
            {
                restriction.HasGlobalComponentTypeRestriction = true;
                foreach (var componentTypeId in restrictedComponentTypeIds)
                    restriction.AllowedGlobalComponentTypeIds.Add(componentTypeId);
            }
        }

        // Placeholder rules come from the page schema, with nested placeholders flattened. With no
        // rules, only the global restriction, if any, applies, and the placeholder stays allowed.
        var placeholderRules = BuildPlaceholderRules(_schemaFactory.GetPageSchema(pageReference, pageTypeKey, schemaItem)?.Placeholders);
        if (placeholderRules.Count == 0)
            return restriction;

        restriction.HasPlaceholderRestriction = true;
        var matchedRules = placeholderRules
            .Where(rule => PlaceholderMatches(rule.PlaceholderName, safePlaceholderKey))
            .ToList();
        // Having rules but none matching the key marks the placeholder as disallowed. Matching
        // rules merge their ids and names, so a key that matches both "main" and "/page/main" gets
        // the union of both rules.
        restriction.IsPlaceholderAllowed = matchedRules.Count > 0;
        foreach (var rule in matchedRules)
        {
            foreach (var componentTypeId in rule.ComponentTypeIds)
                restriction.AllowedPlaceholderComponentTypeIds.Add(componentTypeId);

            foreach (var componentTypeName in rule.ComponentTypeNames)
                restriction.AllowedPlaceholderComponentTypeNames.Add(componentTypeName);
        }

        return restriction;
    }

    /// <summary>
    /// A target version of zero or less is passed as null rather than as a specific version. The
    /// page lookup is tried first (and skipped if no lookup was supplied); otherwise a row is
    /// described only when the item has a layout, so items without one get no schema context.
    /// </summary>
    private ContractRow ResolveSchemaContextPage(string storeId, Guid itemId, string locale, int targetVersion)
    {
        var requestedVersion = targetVersion > 0 ? (int?)targetVersion : null;

        var pageRow = _pageItemLookup?.FindPageRow(storeId, itemId, locale, requestedVersion);
        if (pageRow != null)
            return pageRow;

        if (!ItemStubProjectionSupport.HasLayout(storeId, itemId, locale, requestedVersion))
            return null;

        return ContractRowReads.Describe(storeId, itemId, locale, requestedVersion);
    }

    /// <summary>
    /// Rules are keyed by placeholder name without regard to case, so "Main" and "main" in
    /// different parts of the schema merge into one rule.
    /// </summary>
    private static List<PlaceholderRule> BuildPlaceholderRules(IEnumerable<SchemaPlaceholder> placeholders)
    {
        var rulesByName = new Dictionary<string, PlaceholderRule>(StringComparer.OrdinalIgnoreCase);
        AddPlaceholderRules(placeholders, rulesByName);
        return rulesByName.Values.ToList();
    }

    /// <summary>
    /// Recurses into the placeholders declared under each component, so nested placeholders become
    /// top-level rules in the same dictionary. Placeholders with a blank name are skipped, and so
    /// is everything nested under them.
    /// </summary>
    private static void AddPlaceholderRules(IEnumerable<SchemaPlaceholder> placeholders, IDictionary<string, PlaceholderRule> rulesByName)
    {
        if (placeholders == null)
            return;

        foreach (var placeholder in placeholders)
        {
            if (placeholder == null || string.IsNullOrWhiteSpace(placeholder.Name))
                continue;

            if (!rulesByName.TryGetValue(placeholder.Name, out var rule))
            {
                rule = new PlaceholderRule(placeholder.Name);
                rulesByName[placeholder.Name] = rule;
            }

            foreach (var component in placeholder.Components ?? new List<SchemaComponent>())
            {
                if (component == null)
                    continue;

                // A component may contribute an id, a name, both or neither; ids that do not parse
                // or are Guid.Empty are ignored, and names are kept only after normalization
                // leaves them non-blank.
                if (Guid.TryParse(component.TypeId, out var componentTypeId) && componentTypeId != Guid.Empty)
                    rule.ComponentTypeIds.Add(componentTypeId);

                var normalizedComponentTypeName = SchemaRestrictionPolicy.NormalizeComponentTypeName(component.Type);
                if (!string.IsNullOrWhiteSpace(normalizedComponentTypeName))
                    rule.ComponentTypeNames.Add(normalizedComponentTypeName);

                AddPlaceholderRules(component.Placeholders, rulesByName);
            }
        }
    }

    /// <summary>
    /// Both sides are expanded into aliases, and a single shared alias is enough to match. For
    /// example, schema "main" and target "/page/main-{guid}-0" match because the target's
    /// normalized alias is "main".
    /// </summary>
    private static bool PlaceholderMatches(string schemaPlaceholder, string targetPlaceholder)
    {
        var schemaAliases = new HashSet<string>(GetPlaceholderAliases(schemaPlaceholder), StringComparer.OrdinalIgnoreCase);
        if (schemaAliases.Count == 0)
            return false;

        foreach (var targetAlias in GetPlaceholderAliases(targetPlaceholder))
        {
            if (schemaAliases.Contains(targetAlias))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Aliases are produced lazily and may repeat. For "/page/main-{guid}-0" they are the trimmed
    /// key, "page/main-{guid}-0", the leaf "main-{guid}-0", "main", and "main_" followed by the
    /// owner id in its Braced form and with braces trimmed.
    /// </summary>
    private static IEnumerable<string> GetPlaceholderAliases(string placeholder)
    {
        if (string.IsNullOrWhiteSpace(placeholder))
            yield break;

        var trimmed = placeholder.Trim();
        yield return trimmed;

        if (trimmed.StartsWith("/", StringComparison.Ordinal))
            yield return trimmed.TrimStart('/');

        var leaf = trimmed;
        var lastSlash = leaf.LastIndexOf('/');
        // A trailing slash leaves the leaf equal to the whole trimmed key, so no empty leaf is
        // ever produced.
        if (lastSlash >= 0 && lastSlash < leaf.Length - 1)
        {
            leaf = leaf.Substring(lastSlash + 1);
            yield return leaf;
        }

        var normalizedForSettings = NormalizePlaceholderKeyForSettings(trimmed);
        if (!string.IsNullOrWhiteSpace(normalizedForSettings))
            yield return normalizedForSettings;

        var dynamicLeafMatch = DynamicPlaceholderLeafRegex.Match(leaf);
        if (dynamicLeafMatch.Success)
        {
            var placeholderName = dynamicLeafMatch.Groups["name"].Value;
            // The id group may carry braces; Guid.TryParse accepts both forms, so the two
            // "_"-joined aliases are produced from one parsed value.
            if (Guid.TryParse(dynamicLeafMatch.Groups["id"].Value, out var ownerId))
            {
                var ownerIdWithBraces = ownerId.Braced();
                var ownerIdWithoutBraces = ownerIdWithBraces.Trim('{', '}');

                yield return placeholderName + "_" + ownerIdWithBraces;
                yield return placeholderName + "_" + ownerIdWithoutBraces;
            }
        }

        // Handles the "name_guid" form: the part after the last underscore must parse as a GUID,
        // and an index above zero makes sure the name before it is not empty. "main_{guid}" gives
        // "main".
        var trailingDynamicIndex = leaf.LastIndexOf('_');
        if (trailingDynamicIndex > 0 && trailingDynamicIndex < leaf.Length - 1 &&
            Guid.TryParse(leaf.Substring(trailingDynamicIndex + 1), out _))
        {
            yield return leaf.Substring(0, trailingDynamicIndex);
        }
    }

    /// <summary>
    /// Takes the segment after the last slash and strips a trailing dynamic suffix; a key without
    /// such a suffix comes back as just its leaf, so this alias may repeat an earlier one.
    /// </summary>
    private static string NormalizePlaceholderKeyForSettings(string placeholderKey)
    {
        if (string.IsNullOrWhiteSpace(placeholderKey))
            return placeholderKey;

        var normalized = placeholderKey;
        var lastSlash = normalized.LastIndexOf('/');
        if (lastSlash >= 0 && lastSlash < normalized.Length - 1)
            normalized = normalized.Substring(lastSlash + 1);

        return DynamicPlaceholderSuffixRegex.Replace(normalized, string.Empty);
    }

    /// <summary>
    /// Holds allowed field ids and names separately; names are compared without regard to case.
    /// </summary>
    private sealed class AllowedFieldSet
    {
        private readonly HashSet<Guid> _fieldIds = new();
        private readonly HashSet<string> _fieldNames = new(StringComparer.OrdinalIgnoreCase);

        public static AllowedFieldSet FromSchemaFields(IEnumerable<SchemaField> fields)
        {
            var set = new AllowedFieldSet();
            // A field id that is blank or does not parse is skipped, but that field's name is
            // still added, so the field can still be matched by name.
            foreach (var field in fields ?? Enumerable.Empty<SchemaField>())
            {
                if (!string.IsNullOrWhiteSpace(field?.Id) && Guid.TryParse(field.Id, out var fieldId))
                    set._fieldIds.Add(fieldId);
                if (!string.IsNullOrWhiteSpace(field?.Name))
                    set._fieldNames.Add(field.Name);
            }
            return set;
        }

        /// <summary>
        /// A field passes when either its id or its name is listed. A schema that lists only
        /// "Title" therefore allows a field named "title" whatever its id.
        /// </summary>
        public bool Contains(ContentFieldDescriptor field)
        {
            if (field == null)
                return false;
            return _fieldIds.Contains(field.Id) || _fieldNames.Contains(field.Name);
        }
    }

    /// <summary>
    /// Carries the allowed set together with the schema, context page and target type details that
    /// BuildFieldNotAllowedError reports.
    /// </summary>
    private sealed class FieldRestrictionState
    {
        public FieldRestrictionState(AllowedFieldSet allowedFields, SchemaItemModel schemaItem, ContractRow schemaContextPage, string targetTypeName, Guid targetTypeId)
        {
            AllowedFields = allowedFields;
            SchemaItem = schemaItem;
            SchemaContextPage = schemaContextPage;
            TargetTypeName = targetTypeName;
            TargetTypeId = targetTypeId;
        }

        public AllowedFieldSet AllowedFields { get; }
        public SchemaItemModel SchemaItem { get; }
        public ContractRow SchemaContextPage { get; }
        public string TargetTypeName { get; }
        public Guid TargetTypeId { get; }
    }

    /// <summary>
    /// Collects every component id and normalized type name allowed in one placeholder name, merged
    /// across all schema entries that share that name.
    /// </summary>
    private sealed class PlaceholderRule
    {
        public PlaceholderRule(string placeholderName)
        {
            PlaceholderName = placeholderName;
        }

        public string PlaceholderName { get; }
        public HashSet<Guid> ComponentTypeIds { get; } = new HashSet<Guid>();
        public HashSet<string> ComponentTypeNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Mutable result of a component restriction lookup, filled in by SchemaRestrictionGuard and read
/// by Decide, the filters and SchemaRestrictionPolicy. A fresh instance has no restriction and
/// allows the placeholder.
/// </summary>
public sealed class SchemaComponentRestrictionState
{
    public bool HasGlobalComponentTypeRestriction { get; set; }
    public bool HasPlaceholderRestriction { get; set; }
    /// <summary>
    /// Defaults to true so that a page with only a global restriction, or none, never blocks a
    /// placeholder; it is set false only when placeholder rules exist and none match.
    /// </summary>
    public bool IsPlaceholderAllowed { get; set; } = true;
    /// <summary>
    /// False means no global id list and no placeholder rules were found, and callers then allow
    /// any component without further checks.
    /// </summary>
    public bool HasAnyRestriction => HasGlobalComponentTypeRestriction || HasPlaceholderRestriction;
    public HashSet<Guid> AllowedGlobalComponentTypeIds { get; } = new HashSet<Guid>();
    public HashSet<Guid> AllowedPlaceholderComponentTypeIds { get; } = new HashSet<Guid>();
    public HashSet<string> AllowedPlaceholderComponentTypeNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
