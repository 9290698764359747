/*
 * Builds a plan for turning one or more selected components on a page into a component of a chosen
 * target type, and previews single converted field values. BuildPlanAsync loads a PlanContext
 * holding the page, its components provider, the target type with its fields and placeholders, and
 * each selected source with its datasource values. It then builds either one group per source type
 * ("each") or a single merged group ("merge"), each with name-based field mappings and per-item
 * value previews. After that it counts external referrers, adds notes, re-applies the mapping rows
 * the client already holds and, when asked, lets the AI refine field mappings, child actions and
 * merge roles. The PlanContext is the state these steps share: it caches datasource values per
 * store, id and language, type fields per type, and the page schema, which is loaded at most once
 * per context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai.Functions;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// Keeps no state between calls apart from its injected services: each plan or preview call
    /// creates its own PlanContext, so cached values and the schema never carry over from one
    /// request to the next.
    /// </summary>
    public class ComponentConversionPlanner
    {
        /// <summary>
        /// One selected component as read when the context is loaded, with its datasource values in
        /// the page language, its schema-filtered fields and the children left after other selected
        /// components are removed.
        /// </summary>
        private sealed class Source
        {
            public ComponentData Data;
            public string Id;
            /// <summary>
            /// Normalized form of Id from NormalizeId; it serves as the item key, the prefix of
            /// merge keys and the role ComponentId, while the raw Id is compared through SameId.
            /// </summary>
            public string Key;
            public Guid TypeId;
            public string TypeName;
            public string Name;
            public ComponentPlacement Placement;
            /// <summary>
            /// Null when the component has no datasource reference with a store and a non-empty id,
            /// as ReadDatasource decides.
            /// </summary>
            public ConversionOwnValues Datasource;
            /// <summary>
            /// Descriptor of the datasource in the reference's own language and version;
            /// ResolveLanguages reads its language versions and FillReferrersAsync its id and path.
            /// </summary>
            public ContentItemDescriptor DatasourceDescriptor;
            public List<ConversionFieldInfo> Fields = new List<ConversionFieldInfo>();
            /// <summary>
            /// Filled from the provider in LoadContext, then narrowed there so a child that is
            /// itself selected is not carried twice.
            /// </summary>
            public List<ComponentChild> Children = new List<ComponentChild>();
        }

        /// <summary>
        /// Everything one plan shares across its steps; PreviewAsync builds a smaller one without
        /// target, sources or schema.
        /// </summary>
        private sealed class PlanContext
        {
            public ContentItemDescriptor Page;
            public IComponentsProvider Provider;
            public string StoreId;
            public ConversionTargetInfo Target;
            public ContentTypeView TargetType;
            public List<Source> Sources;
            public string Language;
            /// <summary>
            /// Stays null until GetSchema runs, and also when the page has no type key or loading
            /// fails.
            /// </summary>
            public List<SchemaPlaceholder> Schema;
            /// <summary>
            /// Kept separate from Schema because Schema may legitimately stay null; this flag stops
            /// a failed or empty load from being retried on every call.
            /// </summary>
            public bool SchemaLoaded;
            /// <summary>
            /// Cache behind GetFieldsForType, so each component type's fields are resolved and
            /// schema-filtered once per plan.
            /// </summary>
            public readonly Dictionary<Guid, List<ConversionFieldInfo>> TemplateFieldsByType = new Dictionary<Guid, List<ConversionFieldInfo>>();
            /// <summary>
            /// Keyed "storeId|itemId|language" case-insensitively; a null read is cached too, so a
            /// missing datasource is not read again.
            /// </summary>
            public readonly Dictionary<string, ConversionOwnValues> ValuesByCoordinate = new Dictionary<string, ConversionOwnValues>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A class rather than an int so DescribeContent calls share and lower one counter by
        /// reference; each described component costs one unit per language.
        /// </summary>
        private sealed class ContentBudget
        {
            public int Remaining;
        }

        // Synonym sets used to match field names such as "headline" -> "title".
        private static readonly string[][] Synonyms =
        {
            new[] { "title", "headline", "heading", "header" },
            new[] { "subtitle", "subheadline", "subline", "subheading", "tagline" },
            new[] { "text", "body", "content", "copy", "description", "richtext" },
            new[] { "intro", "teaser", "summary", "abstract", "lead", "leadtext" },
            new[] { "image", "picture", "photo", "media", "visual", "backgroundimage", "heroimage" },
            new[] { "link", "cta", "calltoaction", "button", "buttonlink", "url" },
            new[] { "eyebrow", "kicker", "overline", "label" }
        };

        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly SchemaFactory _schemaFactory;
        private readonly ConversionFieldService _fieldService;
        /// <summary>
        /// May be null; FillCommentCounts then leaves every comment count at zero.
        /// </summary>
        private readonly ConversionCommentStore _commentStore;
        /// <summary>
        /// May be null; FillReferrersAsync then reports no external referrers.
        /// </summary>
        private readonly LinkDatabaseQueryService _linkDatabaseQueryService;
        /// <summary>
        /// May be null; the plan then reports AI as unavailable and PreviewAsync refuses rewrites.
        /// </summary>
        private readonly ComponentConversionAi _ai;
        private readonly Ixrovik.Content.Contracts.IContentStores _stores;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Only the content stores are optional; the Stores property falls back when none are
        /// injected.
        /// </summary>
        public ComponentConversionPlanner(
            ComponentsProviderFactory componentsProviderFactory,
            SchemaFactory schemaFactory,
            ConversionFieldService fieldService,
            ConversionCommentStore commentStore,
            LinkDatabaseQueryService linkDatabaseQueryService,
            ComponentConversionAi ai,
            ITraceLog traceLog,
            Ixrovik.Content.Contracts.IContentStores stores = null)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _schemaFactory = schemaFactory;
            _fieldService = fieldService;
            _commentStore = commentStore;
            _linkDatabaseQueryService = linkDatabaseQueryService;
            _ai = ai;
            _traceLog = traceLog;
            _stores = stores;
        }

        /// <summary>
        /// Evaluated on each access: the injected stores, or ContractPublishReads.Stores when none
        /// were given, passed through PersonReadRoute.InScope.
        /// </summary>
        private Ixrovik.Content.Contracts.IContentStores Stores =>
            Ixrovik.Content.PersonReadRoute.InScope(_stores ?? Ixrovik.Operations.ContractPublishReads.Stores);

        /// <summary>
        /// PickSlots keeps at most 12 (item, language) pairs; for three items in four languages
        /// each, the three page-language slots plus the first nine other-language slots fill it
        /// exactly.
        /// </summary>
        private const int MaxWrittenSlots = 12;
        /// <summary>
        /// Units of the shared child budget; each described component costs one per language, so
        /// with two languages per slot at most 20 components are described.
        /// </summary>
        private const int MaxChildSlots = 40;
        /// <summary>
        /// At most 30 distinct component types allowed by the target's placeholders are described
        /// to the AI with their fields.
        /// </summary>
        private const int MaxComponentTypes = 30;

        // ------------------------------------------------------------------ the plan

        public async Task<ConversionPlan> BuildPlanAsync(ConversionPlanRequest request, ContentItemDescriptor page, string userName, CancellationToken cancellationToken = default)
        {
            // Checked before any store is read; an empty id list or an empty target type id stops
            // the plan with a message meant for the user.
            if (request == null || page == null || request.ComponentIds == null || request.ComponentIds.Count == 0)
                throw new ConversionPlanException("Select at least one component to convert.");
            if (request.TargetTypeId == Guid.Empty)
                throw new ConversionPlanException("Choose the component type to convert to.");

            // LoadContext throws ConversionPlanException for a missing store, a wildcard language,
            // an unsupported page, an unknown target type, or a selected component that is gone or
            // not allowed; these reach the caller unchanged.
            var context = LoadContext(page, request.ComponentIds, request.TargetTypeId);
            // AiCalls is a list only when debug output is requested; otherwise it stays null and
            // is handed to the AI service as such.
            var plan = new ConversionPlan
            {
                Target = context.Target,
                CurrentLanguage = context.Language,
                AiAvailable = _ai != null && _ai.IsAvailable(),
                AiCalls = request.IncludeAiDebug ? new List<ConversionAiCall>() : null
            };
            if (plan.AiAvailable)
            {
                var (models, defaultId) = _ai.GetModels();
                plan.Models = models;
                // A requested model is kept only when it is among the offered models; an unknown
                // or missing model id falls back to the default id.
                plan.ModelId = request.ModelId.HasValue && models.Any(m => m.Id == request.ModelId.Value) ? request.ModelId : defaultId;
            }

            // A placeholder holds one rendering, so components from different placeholders cannot become one.
            var sources = context.Sources;
            // Placeholder keys are compared case-insensitively; exactly one distinct key means all
            // sources share one placeholder, which is trivially true for a single source, so
            // CanMerge also needs more than one source.
            bool samePlaceholder = sources.Select(s => s.Placement.PlaceholderKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
            plan.CanMerge = sources.Count > 1 && samePlaceholder;
            if (sources.Count > 1 && !samePlaceholder)
                plan.CannotMergeReason = "Only components in the same placeholder can be merged.";

            bool sameType = sources.Select(s => s.TypeId).Distinct().Count() == 1;
            // Components are merged when the user asks for it, or when they can be merged and differ in type;
            // components of one type are converted each on its own.
            string requested = (request.Mode ?? string.Empty).Trim().ToLowerInvariant();
            // Trace: requested "merge" with CanMerge gives merge; otherwise "each" is chosen if it
            // was requested, merging is impossible, or all sources share a type; only the
            // remaining case, two types in one placeholder with no mode, merges by default. A
            // requested merge across placeholders becomes "each".
            if (requested == "merge" && plan.CanMerge)
                plan.Mode = "merge";
            else if (requested == "each" || !plan.CanMerge || sameType)
                plan.Mode = "each";
            else
                plan.Mode = "merge";

            // Both builders append groups and items to the plan; a merge yields exactly one group
            // and one item.
            if (plan.Mode == "merge")
                BuildMerge(plan, context);
            else
                BuildEach(plan, context);

            // Union of every item's languages, case-insensitive, keeping the casing seen first.
            plan.Languages = plan.Items.SelectMany(i => i.Languages).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Referrers are counted before AddNotes, which reads ExternalReferrerCount; each
            // item's sources are those its SourceComponentIds name, matched with SameId.
            foreach (var item in plan.Items)
                await FillReferrersAsync(context, item, context.Sources.Where(s => item.SourceComponentIds.Any(id => ConversionComponentSupport.SameId(id, s.Id))).ToList(), cancellationToken);

            // Notes read the items' shared flags and referrer counts, so this must follow the
            // referrer step.
            AddNotes(plan, context);
            // Client rows overwrite the name-based defaults and come before RefineAsync, so the AI
            // sees the user's current mapping in its input.
            ApplyClientRows(plan, context, request);
            // Asking for AI when none is configured sets AiError rather than failing the plan.
            if (request.UseAi)
            {
                if (!plan.AiAvailable)
                    plan.AiError = "No AI model is configured.";
                else
                    await RefineAsync(plan, context, request, userName, cancellationToken);
            }
            // AI is suggested only if it is available, was not applied, and there is something to
            // map: target fields or at least one child.
            plan.AiSuggested = plan.AiAvailable && !plan.AiApplied && (plan.Target.Fields.Count > 0 || plan.Items.Any(i => i.Children.Count > 0));
            return plan;
        }

        /// Applies the mapping rows the client already holds to the plan.
        private void ApplyClientRows(ConversionPlan plan, PlanContext context, ConversionPlanRequest request)
        {
            // Without client rows the name-based mapping stands as built.
            if (request.CurrentMappings == null || request.CurrentMappings.Count == 0)
                return;

            foreach (var clientRow in request.CurrentMappings)
            {
                // A client row naming an unknown group, a target field not in that group's
                // mappings, or a field the target lacks is skipped.
                var group = plan.Groups.FirstOrDefault(g => string.Equals(g.Key, clientRow?.GroupKey, StringComparison.OrdinalIgnoreCase));
                var row = group?.Mappings.FirstOrDefault(r => r.TargetFieldId == clientRow.TargetFieldId);
                var field = context.Target.Fields.FirstOrDefault(f => f.Id == clientRow?.TargetFieldId);
                if (row == null || field == null)
                    continue;

                // A missing mode is treated as "empty"; casing and surrounding spaces are ignored.
                string mode = (clientRow.Mode ?? "empty").Trim().ToLowerInvariant();
                // The source is looked up only among the group's options, so in a merge the client
                // must send the "componentKey:fieldId" key.
                var source = clientRow.SourceKey == null ? null : group.SourceFields.FirstOrDefault(o => string.Equals(o.Key, clientRow.SourceKey, StringComparison.OrdinalIgnoreCase));
                // Generation is allowed only for writable target fields; its Uses keep only keys
                // that exist in the group, and the row loses its single source.
                if (mode == "generate")
                {
                    if (!field.Writable)
                        continue;
                    row.SourceKey = null;
                    row.Uses = (clientRow.Uses ?? new List<string>()).Where(k => group.SourceFields.Any(o => string.Equals(o.Key, k, StringComparison.OrdinalIgnoreCase))).ToList();
                }
                else if (mode == "empty" || source == null)
                {
                    mode = "empty";
                    row.SourceKey = null;
                    row.Uses = null;
                }
                else
                {
                    // A mode the field types do not allow leaves the row as it was.
                    if (!FieldTypeCompatibility.IsLegalMode(mode, source.Type, field.Type))
                        continue;
                    row.SourceKey = source.Key;
                    row.Uses = null;
                }
                // Reached only by rows that passed the checks above; a skipped row keeps every
                // value it had.
                row.Mode = mode;
                // Instructions survive only for AI modes, as ConversionModes.IsAi decides.
                row.Instruction = ConversionModes.IsAi(mode) ? clientRow.Instruction : null;
                // Rows the client sends without an origin are marked as the user's.
                row.Origin = string.IsNullOrWhiteSpace(clientRow.Origin) ? "user" : clientRow.Origin;
                // The reason from an earlier AI suggestion no longer applies once the client chose
                // this row.
                row.Reason = null;

                // Every item of the group shows the value its component will write: AI rows keep what the
                // user already has, other rows are previewed from the source.
                foreach (var item in plan.Items.Where(i => i.GroupKey == group.Key))
                {
                    // Every item of the group is updated, since one mapping row applies to all
                    // items that share the group.
                    string targetField = row.TargetFieldId.ToString("D");
                    // AI rows are not generated here, so the preview and other languages show what
                    // the client sent in CurrentValues; other rows are previewed again from the
                    // item's own sources.
                    if (ConversionModes.IsAi(mode))
                        SetWrittenValues(context, item, field, GetCurrentValues(request, item.Key, targetField));
                    else
                    {
                        // Same source selection as BuildPlanAsync uses, so the preview reflects
                        // only the components merged into this item.
                        var sources = context.Sources.Where(s => item.SourceComponentIds.Any(id => ConversionComponentSupport.SameId(id, s.Id))).ToList();
                        item.TargetValues[targetField] = PreviewRow(context, group, row, sources);
                    }
                }
            }
        }

        /// What the user already holds for a target field of an item, per language.
        private static Dictionary<string, string> GetCurrentValues(ConversionPlanRequest request, string itemKey, string targetFieldKey)
        {
            // Result keyed by language case-insensitively; an empty map when the client sent no
            // values.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (request?.CurrentValues == null)
                return values;
            // CurrentValues is shaped item key to language to target field key to text; ids match
            // through SameId, and a later matching entry overwrites an earlier one per language.
            foreach (var entry in request.CurrentValues.Where(e => ConversionComponentSupport.SameId(e.Key, itemKey)))
                foreach (var language in entry.Value ?? new Dictionary<string, Dictionary<string, string>>())
                {
                    // FirstOrDefault on a key-value pair yields a pair with a null Value when no
                    // field matches, which the blank check below then skips.
                    string text = (language.Value ?? new Dictionary<string, string>()).FirstOrDefault(f => ConversionComponentSupport.SameId(f.Key, targetFieldKey)).Value;
                    if (!string.IsNullOrWhiteSpace(text))
                        values[language.Key] = text;
                }
            return values;
        }

        /// Replaces what a target field holds in every language the item writes, with the values given.
        /// The page's own language is shaped and previewed; every other one goes into the item's language values.
        private void SetWrittenValues(PlanContext context, ConversionPlanItem item, ConversionFieldInfo target, IDictionary<string, string> values)
        {
            // The field is cleared in the page preview and in every other language first, so a
            // language missing from values ends up empty rather than keeping older text.
            string key = target.Id.ToString("D");
            item.TargetValues.Remove(key);
            foreach (var language in item.LanguageValues.Values)
                language.Remove(key);
            foreach (var entry in values ?? new Dictionary<string, string>())
            {
                // Blank texts and languages the item does not write are ignored.
                if (string.IsNullOrWhiteSpace(entry.Value) || !item.Languages.Contains(entry.Key, StringComparer.OrdinalIgnoreCase))
                    continue;
                // Every text goes through ShapeRewrite for the target field type before it is
                // stored or previewed.
                string text = ConversionAiParsing.ShapeRewrite(entry.Value, target.Type);
                // Only the page language gets a rendered preview, with Raw set so the write uses
                // the shaped text as is.
                if (string.Equals(entry.Key, context.Language, StringComparison.OrdinalIgnoreCase))
                {
                    var preview = _fieldService.BuildPreview(target.Type, text, context.StoreId, context.Language);
                    preview.Raw = text;
                    item.TargetValues[key] = preview;
                }
                else
                {
                    // The casing from item.Languages is used so LanguageValues keys match the
                    // item's language list.
                    string language = item.Languages.First(l => string.Equals(l, entry.Key, StringComparison.OrdinalIgnoreCase));
                    if (!item.LanguageValues.TryGetValue(language, out var byField))
                        item.LanguageValues[language] = byField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    byField[key] = text;
                }
            }
        }

        /// <summary>
        /// Picks the group's representative item: the one the client marks active for this group
        /// key, if that key is one of the group's items; otherwise the group's first item.
        /// </summary>
        private static bool IsActiveItem(ConversionPlanRequest request, ConversionPlanGroup group, ConversionPlanItem item)
        {
            if (request?.ActiveItems != null && request.ActiveItems.TryGetValue(group.Key, out var activeKey) && group.ItemKeys.Contains(activeKey))
                return string.Equals(activeKey, item.Key, StringComparison.OrdinalIgnoreCase);
            return string.Equals(group.ItemKeys.FirstOrDefault(), item.Key, StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------------ context

        private PlanContext LoadContext(ContentItemDescriptor page, IEnumerable<string> componentIds, Guid targetTypeId)
        {
            // A page without a store cannot be read at all.
            if (string.IsNullOrWhiteSpace(page.StoreId))
                throw new ConversionPlanException("The page names no content store.");
            // "*" does not count as a concrete language; every value is read and previewed in this
            // one language.
            if (string.IsNullOrWhiteSpace(page.LanguageName) || page.LanguageName == "*")
                throw new ConversionPlanException("The page names no concrete language.");

            // A page whose provider is null cannot have its components edited, so the plan stops
            // here.
            IComponentsProvider provider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(page)) ?? throw new ConversionPlanException("This page does not support component editing.");
            ContentTypeView targetType = _fieldService.ResolveTargetType(page.StoreId, targetTypeId, provider);
            // Name preference: the row's DisplayName, then its Name; without a row, the type
            // view's DisplayName, then its Name; with no name at all the target counts as not
            // found.
            var targetRow = ContractRowReads.Describe(page.StoreId, targetTypeId, page.LanguageName);
            string targetName = targetRow != null
                ? (string.IsNullOrWhiteSpace(targetRow.DisplayName) ? targetRow.Name : targetRow.DisplayName)
                : (!string.IsNullOrWhiteSpace(targetType?.DisplayName) ? targetType.DisplayName : targetType?.Name);
            if (string.IsNullOrWhiteSpace(targetName))
                throw new ConversionPlanException("The component type to convert to was not found.");
            // TargetType may be null here, which is why it is only used through null-conditional
            // access above.
            var context = new PlanContext { Page = page, Provider = provider, StoreId = page.StoreId, Language = page.LanguageName, TargetType = targetType };
            context.Target = new ConversionTargetInfo
            {
                TypeId = targetTypeId,
                Name = targetName,
                Thumbnail = SafeThumbnail(page.StoreId, targetTypeId),
                Fields = FilterBySchema(context, targetTypeId, _fieldService.GetTypeFields(context.TargetType)),
                Placeholders = GetTypePlaceholders(context, targetTypeId)
            };
            // Writable is set once here; ApplyClientRows and the AI prompt read it to decide which
            // fields may be generated.
            foreach (var field in context.Target.Fields)
                field.Writable = FieldTypeCompatibility.CanGenerate(field.Type);

            var sources = new List<Source>();
            // Blank ids are dropped and duplicates removed case-insensitively, keeping the order
            // of first appearance.
            foreach (var id in componentIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each component must still exist, have a resolvable placement and allow the
                // target type in its placeholder for its layout mode; any failure aborts the whole
                // plan.
                var data = provider.GetComponent(id) ?? throw new ConversionPlanException("A selected component no longer exists on the page. Reload the page and try again.");
                var placement = ConversionComponentSupport.ResolvePlacement(provider, id) ?? throw new ConversionPlanException("Could not find where '" + ConversionComponentSupport.GetDisplayName(data) + "' sits on the page.");
                // Shared-layout components are checked against the shared layout, all others
                // against the final layout.
                var layoutMode = ConversionComponentSupport.IsSharedLayout(data) ? LayoutMode.Shared : LayoutMode.Final;
                if (!ConversionComponentSupport.IsAllowedIn(provider, placement.PlaceholderKey, targetTypeId, layoutMode))
                    throw new ConversionPlanException(context.Target.Name + " is not allowed where '" + ConversionComponentSupport.GetDisplayName(data) + "' is.");

                // Read in the page language and cached in the context, where later reads in that
                // language reuse it.
                var datasource = ReadDatasource(context, data, context.Language);
                var typeId = ConversionComponentSupport.GetTypeId(data);
                sources.Add(new Source
                {
                    Data = data,
                    Id = data.Id,
                    Key = ConversionComponentSupport.NormalizeId(data.Id),
                    TypeId = typeId,
                    TypeName = ConversionComponentSupport.GetTypeName(data),
                    Name = ConversionComponentSupport.GetDisplayName(data),
                    Placement = placement,
                    Datasource = datasource,
                    DatasourceDescriptor = DescribeDatasource(data),
                    Fields = FilterBySchema(context, typeId, _fieldService.GetItemFields(datasource)),
                    Children = ConversionComponentSupport.GetChildren(provider, data.Id)
                });
            }
            // Reached when every id was blank, since the loop then added nothing.
            if (sources.Count == 0)
                throw new ConversionPlanException("Select at least one component to convert.");

            // A selected component is not also carried as a child of another selected component.
            var selected = new HashSet<Guid>(sources.Select(s => ConversionComponentSupport.ToGuid(s.Id)));
            foreach (var source in sources)
                source.Children = source.Children.Where(c => !selected.Contains(ConversionComponentSupport.ToGuid(c.Component.Id))).ToList();
            context.Sources = sources;
            return context;
        }

        private ConversionOwnValues ReadDatasource(PlanContext context, ComponentData component, string language)
        {
            // Only a reference with a store and a non-empty id has values; any other yields null
            // and nothing is cached.
            ContentItemReference reference = component?.DataSourceItem;
            if (reference == null || reference.Id == Guid.Empty || string.IsNullOrWhiteSpace(reference.StoreId))
                return null;
            // Cache key of store, item id in "D" format and language, compared case-insensitively.
            string key = reference.StoreId + "|" + reference.Id.ToString("D") + "|" + language;
            if (context.ValuesByCoordinate.TryGetValue(key, out var cached))
                return cached;
            // The result is cached even when null, so each coordinate is read at most once per
            // context.
            var values = _fieldService.ReadOwnValues(reference.StoreId, reference.Id, language);
            context.ValuesByCoordinate[key] = values;
            return values;
        }

        private static ContentItemDescriptor DescribeDatasource(ComponentData component)
        {
            // Same usable-reference test as ReadDatasource, so a component with values also has a
            // descriptor request.
            ContentItemReference r = component?.DataSourceItem;
            if (r == null || r.Id == Guid.Empty || string.IsNullOrWhiteSpace(r.StoreId))
                return null;
            // A version of zero or below is passed as no version.
            return Ixrovik.ComponentProviders.ContractComponentReads.Describe(r.StoreId, r.Id, r.Language, r.Version <= 0 ? (int?)null : r.Version);
        }

        /// <summary>
        /// Thumbnail of the target type at 320 by 240; any exception yields null, so a missing
        /// thumbnail never fails the plan.
        /// </summary>
        private static string SafeThumbnail(string storeId, Guid typeId)
        {
            try
            {
                var row = ContractComponentReads.Describe(storeId, typeId, null, null);
                return row == null ? null : Helper.GetItemThumbnailUrl(row, 320, 240);
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------ groups

        private void BuildEach(ConversionPlan plan, PlanContext context)
        {
            // One group per source type id, in the order each type first appears among the
            // sources.
            foreach (var typeGroup in context.Sources.GroupBy(s => s.TypeId))
            {
                // The group takes its source type name from the first component of that type.
                var first = typeGroup.First();
                var group = new ConversionPlanGroup
                {
                    Key = typeGroup.Key.ToString("D"),
                    SourceTypeId = typeGroup.Key,
                    SourceTypeName = first.TypeName
                };
                // Union of the fields of every source of the type, deduplicated by field id with
                // the first kept; options get plain field-id keys because no source is passed to
                // ToOption.
                var fields = typeGroup.SelectMany(s => s.Fields).GroupBy(f => f.Id).Select(g => g.First()).ToList();
                group.SourceFields = fields.Select(f => ToOption(f, null)).ToList();
                // Compatibility must be filled before mapping, which reads it.
                FillCompatibility(group, context.Target.Fields);
                // The mapping is computed once per group and shared by all of its items.
                group.Mappings = BuildDeterministicMapping(context.Target.Fields, group, typeGroup.ToList());
                foreach (var source in typeGroup)
                {
                    // Each source is its own item: the merged list, the anchor and the child owner
                    // are all that one source.
                    var item = BuildItem(context, group, new List<Source> { source }, source, plan.Mode, new List<Source> { source });
                    group.ItemKeys.Add(item.Key);
                    plan.Items.Add(item);
                }
                plan.Groups.Add(group);
            }
        }

        private void BuildMerge(ConversionPlan plan, PlanContext context)
        {
            // Sorted by position in the placeholder, so the anchor is the first of the selected
            // components there.
            var sources = context.Sources.OrderBy(s => s.Placement.Index).ToList();
            var anchor = sources[0];
            // Roles are decided from the target's placeholders before mapping; only "merge"
            // sources feed field values.
            var roles = sources.Select(s => BuildSourceRole(context, s)).ToList();
            // May be empty when every source becomes a child; the item then has no merged sources
            // and only the page language.
            var merged = sources.Where(s => roles.First(r => r.ComponentId == s.Key).Role == "merge").ToList();

            var group = new ConversionPlanGroup
            {
                Key = "merge",
                SourceTypeName = string.Join(", ", sources.Select(s => s.TypeName).Distinct())
            };
            // Every source field is selectable in a merge, so "Uses" can reach across components.
            group.SourceFields = sources.SelectMany(s => s.Fields.Select(f => ToOption(f, s))).ToList();
            // Compatibility is filled for every option, including those of sources that become
            // children.
            FillCompatibility(group, context.Target.Fields);
            // The merge flag limits candidates to the fields of merged sources.
            group.Mappings = BuildDeterministicMapping(context.Target.Fields, group, merged, true);

            // The anchor is the first source even when its role is "child", and children are
            // gathered from every source.
            var item = BuildItem(context, group, merged, anchor, plan.Mode, sources);
            item.SourceRoles = roles;
            // The item is named after all sources, for example "Hero + Teaser".
            item.Name = string.Join(" + ", sources.Select(s => s.Name));
            group.ItemKeys.Add(item.Key);
            plan.Items.Add(item);
            plan.Groups.Add(group);
        }

        private ConversionSourceRole BuildSourceRole(PlanContext context, Source source)
        {
            // A source whose type a placeholder of the target accepts becomes a child there; any other is merged.
            var childPlaceholders = context.Target.Placeholders.Where(p => Accepts(p, source.TypeId)).Select(p => p.Name).ToList();
            // The first accepting placeholder becomes the default target; since a placeholder with
            // no allowed types accepts any type, a target with such a placeholder turns every
            // source into a child.
            return new ConversionSourceRole
            {
                ComponentId = source.Key,
                Name = source.Name,
                TypeName = source.TypeName,
                ChildPlaceholders = childPlaceholders,
                Role = childPlaceholders.Count > 0 ? "child" : "merge",
                TargetPlaceholder = childPlaceholders.FirstOrDefault()
            };
        }

        /// <summary>
        /// Builds one item keyed by its anchor, with previews of every merged source field and
        /// every mapped target field, its languages, its child plans, parameter and personalization
        /// counts and comment counts.
        /// </summary>
        private ConversionPlanItem BuildItem(PlanContext context, ConversionPlanGroup group, List<Source> merged, Source anchor, string mode, List<Source> childOwners)
        {
            var item = new ConversionPlanItem
            {
                Key = anchor.Key,
                GroupKey = group.Key,
                SourceComponentIds = merged.Select(s => s.Id).ToList(),
                AnchorComponentId = anchor.Id,
                Name = anchor.Name,
                SourceTypeName = anchor.TypeName,
                // The new component takes the anchor's placeholder and position.
                PlaceholderKey = anchor.Placement.PlaceholderKey,
                PlaceholderIndex = anchor.Placement.Index,
                IsShared = merged.Any(s => s.Data.IsShared)
            };

            // Decides both the source value keys and how personalization is counted below.
            bool isMerge = mode == "merge";
            // Every source field, so the client can name one without another request.
            foreach (var source in merged)
            {
                var values = source.Datasource;
                foreach (var field in source.Fields)
                {
                    // Merge keys "componentKey:fieldId" match the keys ToOption gave the merged
                    // group's options; in each mode the plain field id matches.
                    string key = isMerge ? MergeKey(source, field.Id) : field.Id.ToString("D");
                    // Every source field is previewed in the page language from the datasource
                    // read at load time.
                    item.SourceValues[key] = _fieldService.BuildPreview(field.Type, _fieldService.GetOwnValue(values, field.Id), context.StoreId, context.Language);
                }
            }
            // Starting target previews, one per mapping row, keyed by the target field id.
            foreach (var row in group.Mappings)
                item.TargetValues[row.TargetFieldId.ToString("D")] = PreviewRow(context, group, row, merged);

            // Language list used for slots, writes and generated values.
            item.Languages = ResolveLanguages(context, merged);
            // In a merge every source is a child owner, so children of merged components and of
            // child-role components are listed alike.
            item.Children = childOwners.SelectMany(s => s.Children.Select(c => BuildChildPlan(context, c, s))).ToList();

            // A single rendering keeps the parameters the target allows; personalization rules are reported
            // as kept or dropped.
            var primary = merged.Count == 1 ? merged[0] : null;
            // Rendering parameters are only weighed for an item with exactly one source.
            if (primary?.Data.RenderingDefinition != null)
            {
                // Only parameters with a non-empty value count; for carried {A, B} and allowed
                // {A}, A is carried and B dropped, and an empty allowed set drops them all.
                var carried = ConversionComponentSupport.ParseParameters(primary.Data.RenderingDefinition.Parameters)
                    .Where(p => !string.IsNullOrEmpty(p.Value))
                    .Select(p => p.Key)
                    .ToList();
                var allowed = ResolveParameterNames(context.Provider, context.Target.TypeId);
                item.CarriedParameters = carried.Where(allowed.Contains).ToList();
                item.DroppedParameters = carried.Where(p => !allowed.Contains(p)).ToList();
            }
            string rulesXml = primary?.Data.RenderingDefinition?.RulesXml;
            // Rules are analysed only for a single-source item outside a merge; when the provider
            // does not support personalization, every rule counts as dropped, so Kept 2 and
            // Dropped 1 become 0 kept and 3 dropped.
            if (!string.IsNullOrWhiteSpace(rulesXml) && !isMerge)
            {
                var filtered = PersonalizationRuleFilter.Filter(rulesXml);
                bool personalizationOn = context.Provider.GetComponentsProviderSettings()?.SupportsPersonalization ?? false;
                item.PersonalizationRulesKept = personalizationOn ? filtered.Kept : 0;
                item.PersonalizationRulesDropped = personalizationOn ? filtered.Dropped : filtered.Kept + filtered.Dropped;
            }
            else if (merged.Any(s => s.Data.HasPersonalization))
            {
                // Otherwise each merged component with personalization counts as one dropped rule;
                // two of three such components give 2.
                item.PersonalizationRulesDropped = merged.Count(s => s.Data.HasPersonalization);
            }

            FillCommentCounts(context, item, merged);
            return item;
        }

        /// The parameter names the target rendering allows, as the provider reports them.
        internal static HashSet<string> ResolveParameterNames(IComponentsProvider provider, Guid renderingTypeId)
        {
            // Only a renderings provider can name parameters; for any other provider, and on any
            // exception, the set is empty.
            if (ConversionComponentSupport.Unwrap(provider) is RenderingsComponentProvider renderings)
            {
                try
                {
                    return renderings.ResolveRenderingParameterNames(renderingTypeId);
                }
                catch (Exception)
                {
                }
            }
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private ConversionValuePreview PreviewRow(PlanContext context, ConversionPlanGroup group, ConversionMappingRow row, List<Source> merged)
        {
            // Returned for rows with no source, empty rows, AI rows and unknown keys; AI row
            // values come from generation or the client instead.
            var empty = new ConversionValuePreview { HasValue = false, Text = string.Empty };
            if (row.SourceKey == null || row.Mode == "empty" || ConversionModes.IsAi(row.Mode))
                return empty;
            // Keys are compared exactly here, unlike the case-insensitive match in
            // ApplyClientRows.
            var option = group.SourceFields.FirstOrDefault(o => o.Key == row.SourceKey);
            var target = context.Target.Fields.FirstOrDefault(f => f.Id == row.TargetFieldId);
            if (option == null || target == null)
                return empty;
            // A merge option names its component; an option without one belongs to the item's
            // first merged source, which in each mode is its only source.
            var source = option.ComponentId != null ? merged.FirstOrDefault(s => s.Key == option.ComponentId) : merged.FirstOrDefault();
            string value = _fieldService.GetOwnValue(source?.Datasource, option.FieldId);
            // The value is converted from the source field type to the target field type before it
            // is previewed.
            string converted = _fieldService.ConvertValue(option.Type, value, target.Type);
            return _fieldService.BuildPreview(target.Type, converted, context.StoreId, context.Language);
        }

        /// The page's language and every language version of the component's datasource that may be written.
        private List<string> ResolveLanguages(PlanContext context, List<Source> merged)
        {
            // The page's language always comes first.
            var languages = new List<string> { context.Language };
            if (merged.Count == 0 || merged.Any(s => ConversionComponentSupport.IsItemBacked(s.Data)))
                return languages; // a per-item component has exactly one datasource

            // Only sources with a datasource descriptor add languages.
            foreach (var source in merged.Where(s => s.DatasourceDescriptor != null))
            {
                foreach (var version in ContractComponentReads.LanguageVersionsOf(source.DatasourceDescriptor))
                {
                    var language = version.LanguageName;
                    // A language is skipped when blank, already listed or not writable on the
                    // page; with datasource versions en, de and fr, a de page version the store
                    // denies is skipped while fr without a page version is added.
                    if (string.IsNullOrWhiteSpace(language) || languages.Contains(language, StringComparer.OrdinalIgnoreCase) || !MayWritePageLanguage(context.Page, language))
                        continue;
                    languages.Add(language);
                }
            }
            return languages;
        }

        /// A language without a version of the page may be written; otherwise the store's access decides.
        private bool MayWritePageLanguage(ContentItemDescriptor page, string language)
        {
            // A language the page has no version in may be written.
            var versions = Ixrovik.Operations.ContractItemReads.VersionNumbersOf(page.StoreId, page.Id, language);
            if (versions == null || versions.Count == 0)
                return true;
            try
            {
                // No stores or no access object allows the write; the check runs without a
                // subject, and any exception denies it.
                var access = Stores?.Resolve(page.StoreId)?.Access;
                return access == null || access.MayWriteLocale(page.StoreId, language, (ContentSubject)null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ------------------------------------------------------------------ children

        private ConversionChildPlan BuildChildPlan(PlanContext context, ComponentChild child, Source owner)
        {
            var typeId = ConversionComponentSupport.GetTypeId(child.Component);
            // Placeholders of the target that accept the child's type, including placeholders with
            // no type restriction.
            var plan = new ConversionChildPlan
            {
                ComponentId = ConversionComponentSupport.NormalizeId(child.Component.Id),
                ParentComponentId = owner?.Key,
                Name = ConversionComponentSupport.GetDisplayName(child.Component),
                TypeId = typeId,
                TypeName = ConversionComponentSupport.GetTypeName(child.Component),
                MovePlaceholders = context.Target.Placeholders.Where(p => Accepts(p, typeId)).Select(p => p.Name).ToList()
            };

            // A child the target can hold is moved, into the placeholder of the same name where there is one.
            if (plan.MovePlaceholders.Count > 0)
            {
                plan.Action = "move";
                // A placeholder with exactly the child's base name is preferred; otherwise the
                // first accepting one is taken.
                plan.TargetPlaceholder = plan.MovePlaceholders.FirstOrDefault(p => p == child.PlaceholderBaseName) ?? plan.MovePlaceholders[0];
                return plan;
            }

            // A target type whose only placeholder takes one component type converts the child into that type.
            var single = context.Target.Placeholders.Count == 1 ? context.Target.Placeholders[0] : null;
            // Reached only when no placeholder accepts the child, so a single placeholder
            // restricted to one other type converts the child into that type.
            if (single != null && single.AllowedTypes.Count == 1)
            {
                var onlyType = single.AllowedTypes[0];
                plan.Action = "convert";
                plan.TargetPlaceholder = single.Name;
                plan.TargetTypeId = onlyType.Id;
                plan.TargetTypeName = onlyType.Name;
                // The child's fields are mapped to the only type's fields the same way as the
                // selected component's.
                plan.Nested = BuildNestedPlan(context, child.Component, onlyType.Id);
                plan.Reason = context.Target.Name + " only takes " + onlyType.Name + " components.";
                return plan;
            }

            // Any other child is removed, with a reason that tells an empty placeholder list from
            // a type no placeholder accepts.
            plan.Action = "remove";
            plan.Reason = context.Target.Placeholders.Count == 0
                ? context.Target.Name + " has no placeholders."
                : $"No placeholder of {context.Target.Name} accepts {plan.TypeName}.";
            return plan;
        }

        /// The plan for one child converted into the single component type its target takes: the child's
        /// fields are mapped exactly as the selected component's are.
        private ConversionNestedPlan BuildNestedPlan(PlanContext context, ComponentData child, Guid targetTypeId)
        {
            // Target fields come from the per-type cache; source fields are read from the child's
            // datasource in the page language and get plain field-id keys.
            var nested = new ConversionNestedPlan
            {
                TargetFields = GetFieldsForType(context, targetTypeId),
                SourceFields = FilterBySchema(context, ConversionComponentSupport.GetTypeId(child), _fieldService.GetItemFields(ReadDatasource(context, child, context.Language))).Select(f => ToOption(f, null)).ToList()
            };
            var group = new ConversionPlanGroup { SourceFields = nested.SourceFields };
            FillCompatibility(group, nested.TargetFields);
            // With no sources, PreferWithValue never checks values, so the first matching field
            // wins.
            nested.Mappings = BuildDeterministicMapping(nested.TargetFields, group, new List<Source>());
            return nested;
        }

        private List<ConversionFieldInfo> GetFieldsForType(PlanContext context, Guid typeId)
        {
            // The first lookup of a type resolves it through the field service and filters its
            // fields by schema; later lookups reuse the list.
            if (!context.TemplateFieldsByType.TryGetValue(typeId, out var fields))
            {
                fields = FilterBySchema(context, typeId, _fieldService.GetTypeFields(_fieldService.ResolveTargetType(context.StoreId, typeId, context.Provider)));
                context.TemplateFieldsByType[typeId] = fields;
            }
            return fields;
        }

        /// <summary>
        /// An empty allowed-type list accepts any type.
        /// </summary>
        private static bool Accepts(ConversionPlaceholderInfo placeholder, Guid typeId)
            => placeholder.AllowedTypes.Count == 0 || placeholder.AllowedTypes.Any(t => t.Id == typeId);

        // ------------------------------------------------------------------ mapping

        private static ConversionSourceOption ToOption(ConversionFieldInfo field, Source source)
        {
            // With a source, the key is "componentKey:fieldId" and the option names its component;
            // without one, the key is the plain field id.
            return new ConversionSourceOption
            {
                Key = source != null ? MergeKey(source, field.Id) : field.Id.ToString("D"),
                ComponentId = source?.Key,
                ComponentName = source?.Name,
                FieldId = field.Id,
                Name = field.Name,
                DisplayName = field.DisplayName,
                Type = field.Type,
                Section = field.Section
            };
        }

        // In a merge two components may both have a "Title", so the key of a source option carries the
        // component to be unique within the merge.
        private static string MergeKey(Source source, Guid fieldId) => source.Key + ":" + fieldId.ToString("D");

        /// <summary>
        /// For each target field, records every option's deterministic mode and the options that
        /// may be rewritten, keyed by the target id; BuildDeterministicMapping and the AI input
        /// read these maps.
        /// </summary>
        private static void FillCompatibility(ConversionPlanGroup group, List<ConversionFieldInfo> targetFields)
        {
            foreach (var target in targetFields)
            {
                string targetKey = target.Id.ToString("D");
                var modes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var rewrite = new List<string>();
                foreach (var option in group.SourceFields)
                {
                    // The mode string decides mapping below: "none" excludes the option, "copy"
                    // becomes a copy row, anything else a convert row.
                    modes[option.Key] = FieldTypeCompatibility.GetDeterministicMode(option.Type, target.Type);
                    if (FieldTypeCompatibility.CanRewrite(option.Type, target.Type))
                        rewrite.Add(option.Key);
                }
                group.Compatibility[targetKey] = modes;
                group.RewriteSources[targetKey] = rewrite;
            }
        }

        /// Name first, then display name, then the synonym sets; each source used once, target fields in order,
        /// so a repeated plan is the same plan.
        private List<ConversionMappingRow> BuildDeterministicMapping(List<ConversionFieldInfo> targetFields, ConversionPlanGroup group, List<Source> sources, bool mergeMode = false)
        {
            // One row per target field in target order; with the same inputs the same rows come
            // out.
            var rows = new List<ConversionMappingRow>();
            // Each source option is used for at most one target field, first target first.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // In a merge only the fields of the components being merged may be used, not those of a source
            // that becomes a child.
            var allowedSources = mergeMode ? new HashSet<string>(sources.Select(s => s.Key)) : null;
            foreach (var target in targetFields)
            {
                // A target with no compatibility entry has no candidates and gets an empty row.
                var compatibility = group.Compatibility.TryGetValue(target.Id.ToString("D"), out var c) ? c : new Dictionary<string, string>();
                var candidates = group.SourceFields
                    .Where(o => compatibility.TryGetValue(o.Key, out var mode) && mode != "none")
                    .Where(o => allowedSources == null || (o.ComponentId != null && allowedSources.Contains(o.ComponentId))).ToList();

                // Three passes in order; for target "Headline" and sources "Title" and "Text",
                // names and display names do not match, but "headline" shares a synonym set with
                // "title", so Title is chosen.
                var match = FindByName(candidates, o => o.Name, target.Name, used, sources)
                    ?? FindByName(candidates, o => o.DisplayName, target.DisplayName, used, sources)
                    ?? FindBySynonym(candidates, target, used, sources);
                if (match == null)
                {
                    // Unmatched fields get an empty row with origin "none".
                    rows.Add(new ConversionMappingRow { TargetFieldId = target.Id, Mode = "empty", Origin = "none" });
                    continue;
                }
                used.Add(match.Key);
                // The row copies when the compatibility says "copy", otherwise converts; synonym
                // matches are marked "name" as well.
                rows.Add(new ConversionMappingRow
                {
                    TargetFieldId = target.Id,
                    SourceKey = match.Key,
                    Mode = compatibility[match.Key] == "copy" ? "copy" : "convert",
                    Origin = "name"
                });
            }
            return rows;
        }

        /// The unused candidates whose name matches the wanted one.
        private ConversionSourceOption FindByName(List<ConversionSourceOption> candidates, Func<ConversionSourceOption, string> name, string wanted, HashSet<string> used, List<Source> sources)
        {
            // ResolveUnique is called with a single name, so it acts as a yes-or-no test per
            // option.
            var matches = candidates.Where(o => !used.Contains(o.Key) && FieldNameMatcher.ResolveUnique(wanted, new[] { name(o) }) != null).ToList();
            return PreferWithValue(matches, sources);
        }

        private ConversionSourceOption FindBySynonym(List<ConversionSourceOption> candidates, ConversionFieldInfo target, HashSet<string> used, List<Source> sources)
        {
            // Names are simplified before lookup: "Hero Image" becomes "heroimage", which is in
            // the image set.
            string wanted = Simplify(target.Name);
            // Only the first set containing the name counts; a name in no set yields no synonym
            // match.
            var synonymSet = Synonyms.FirstOrDefault(set => set.Contains(wanted));
            if (synonymSet == null)
                return null;
            // Option names are simplified the same way, so "Background_Image" matches
            // "backgroundimage".
            var matches = candidates.Where(o => !used.Contains(o.Key) && synonymSet.Contains(Simplify(o.Name))).ToList();
            return PreferWithValue(matches, sources);
        }

        /// When several source fields match, the first one that holds a value wins; otherwise the first in order.
        private ConversionSourceOption PreferWithValue(List<ConversionSourceOption> matches, List<Source> sources)
        {
            // No match gives null, one match is taken as is, and without sources the first match
            // is taken.
            if (matches.Count <= 1 || sources.Count == 0)
                return matches.FirstOrDefault();
            foreach (var match in matches)
            {
                // An option without a component reads from the first source.
                var source = match.ComponentId != null ? sources.FirstOrDefault(s => s.Key == match.ComponentId) : sources.FirstOrDefault();
                // A non-null value from GetOwnValue counts as holding a value.
                if (_fieldService.GetOwnValue(source?.Datasource, match.FieldId) != null)
                    return match;
            }
            return matches[0];
        }

        /// <summary>
        /// Keeps letters and digits in lower case: "Call-To-Action" becomes "calltoaction", and
        /// null becomes an empty string.
        /// </summary>
        private static string Simplify(string name) => new string((name ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        // ------------------------------------------------------------------ schema

        private List<ConversionPlaceholderInfo> GetTypePlaceholders(PlanContext context, Guid typeId)
        {
            // Placeholders come from the schema component of the type; any failure is logged and
            // yields no placeholders.
            try
            {
                // A type not found in the schema yields an empty list, so every child of such a
                // target is removed.
                var schemaItem = FindSchemaComponent(GetSchema(context), typeId);
                if (schemaItem?.Placeholders != null)
                    return schemaItem.Placeholders
                        .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                        .Select(p => new ConversionPlaceholderInfo
                        {
                            Name = PlaceholderKeyMatcher.GetBaseName(p.Name),
                            AllowedTypes = (p.Components ?? new List<SchemaComponent>())
                                .Select(c => new ConversionTypeRef { Id = ConversionComponentSupport.ToGuid(c.TypeId), Name = c.Type })
                                .Where(t => t.Id != Guid.Empty).GroupBy(t => t.Id).Select(g => g.First()).ToList()
                        })
                        .GroupBy(p => p.Name).Select(g => g.First()).ToList();
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ComponentConversionPlanner>("Component conversion: page schema unavailable: " + ex.Message);
            }
            return new List<ConversionPlaceholderInfo>();
        }

        private List<SchemaPlaceholder> GetSchema(PlanContext context)
        {
            // Loaded at most once per context; the flag is set before loading so a failure or a
            // page without a type key is not retried.
            if (context.SchemaLoaded)
                return context.Schema;
            context.SchemaLoaded = true;
            try
            {
                // Without a page type key no schema is loaded and Schema stays null.
                var pageTypeKey = ContractComponentReads.TypeKeyOf(context.Page);
                if (!string.IsNullOrEmpty(pageTypeKey))
                {
                    var reference = ContentItemReferences.ToLoadedContentItemReference(context.Page);
                    SchemaItemModel schemaItem = _schemaFactory.GetSchemaItemForType(context.StoreId, pageTypeKey);
                    context.Schema = _schemaFactory.GetAllPlaceholdersForPageTemplate(reference, pageTypeKey, schemaItem);
                }
            }
            catch (Exception ex)
            {
                // A failed schema load is logged only, so plans fall back to unfiltered fields and
                // no placeholders.
                _traceLog.Warn<ComponentConversionPlanner>("Component conversion: page schema unavailable: " + ex.Message);
            }
            return context.Schema;
        }

        // Only the fields the schema declares for a type are offered; a type without declared fields keeps all.
        private List<ConversionFieldInfo> FilterBySchema(PlanContext context, Guid typeId, List<ConversionFieldInfo> fields)
        {
            // For a schema declaring two of a type's five fields, only those two are kept; a type
            // declaring none keeps all five.
            var schemaItem = FindSchemaComponent(GetSchema(context), typeId);
            // Empty or unparsable field ids are ignored, so a schema listing only such ids keeps
            // every field.
            var allowed = new HashSet<Guid>((schemaItem?.Fields ?? new List<SchemaField>()).Select(f => ConversionComponentSupport.ToGuid(f.Id)).Where(id => id != Guid.Empty));
            return allowed.Count == 0 ? fields : fields.Where(f => allowed.Contains(f.Id)).ToList();
        }

        /// <summary>
        /// Breadth-first search through placeholders and their nested components, descending at
        /// most eight levels and visiting each component object once; the shallowest match wins.
        /// </summary>
        private static SchemaComponent FindSchemaComponent(List<SchemaPlaceholder> placeholders, Guid typeId)
        {
            var queue = new Queue<(List<SchemaPlaceholder>, int)>();
            var seen = new HashSet<SchemaComponent>();
            queue.Enqueue((placeholders ?? new List<SchemaPlaceholder>(), 0));
            while (queue.Count > 0)
            {
                var (items, depth) = queue.Dequeue();
                foreach (var placeholder in items)
                    foreach (var component in placeholder?.Components ?? new List<SchemaComponent>())
                        if (component != null && seen.Add(component))
                        {
                            if (ConversionComponentSupport.ToGuid(component.TypeId) == typeId)
                                return component;
                            if (depth < 8 && component.Placeholders != null)
                                queue.Enqueue((component.Placeholders, depth + 1));
                        }
            }
            return null;
        }

        // ------------------------------------------------------------------ comments and referrers

        private void FillCommentCounts(PlanContext context, ConversionPlanItem item, List<Source> merged)
        {
            // Without a comment store the counts stay at zero.
            if (_commentStore == null)
                return;
            try
            {
                // Asks for each merged component's id and its datasource id, with Guid.Empty
                // standing in for a missing datasource.
                var ids = merged.SelectMany(s => new[] { ConversionComponentSupport.ToGuid(s.Id), s.Data.DataSourceItem?.Id ?? Guid.Empty });
                foreach (var row in _commentStore.Read(context.StoreId, context.Page.Id, ids))
                {
                    // Rows from the suggested-edits table count as suggested edits, rows naming a
                    // field as field comments, all others as component comments.
                    if (row.Table == "suggested-edits")
                        item.SuggestedEdits++;
                    else if (row.FieldId.HasValue)
                        item.FieldComments++;
                    else
                        item.ComponentComments++;
                }
            }
            catch (Exception ex)
            {
                // A failed count is logged and the counts gathered so far are kept.
                _traceLog.Warn<ComponentConversionPlanner>("Component conversion: comment count failed: " + ex.Message);
            }
        }

        /// Counts the items outside the page and the datasource that link to the datasources being converted.
        private async Task FillReferrersAsync(PlanContext context, ConversionPlanItem item, List<Source> merged, CancellationToken cancellationToken)
        {
            // Only merged sources with a datasource descriptor are checked.
            var datasources = merged.Select(s => s.DatasourceDescriptor).Where(d => d != null).ToList();
            // Nothing is reported without datasources or a link query service.
            if (datasources.Count == 0 || _linkDatabaseQueryService == null)
                return;
            try
            {
                // The trailing slash makes the page prefix cover only items below the page:
                // "/home/about/" does not match "/home/about-us".
                string pagePath = (context.Page.Path ?? string.Empty).TrimEnd('/') + "/";
                var names = new List<string>();
                int count = 0;
                // The query is asked for at most 20 referrers per datasource.
                foreach (var info in await _linkDatabaseQueryService.GetItemReferrersAsync(datasources, 20, cancellationToken))
                {
                    // The path of the datasource this result belongs to, matched by id; empty when
                    // none matches.
                    string datasourcePath = datasources.FirstOrDefault(d => ConversionComponentSupport.SameId(d.Id.ToString(), info.Item?.Id))?.Path ?? string.Empty;
                    // Referrers are dropped when they are the page, lie below the page, or have a
                    // path starting with the datasource's path; a referrer without a path is kept.
                    var visible = (info.ReferencingItems ?? new List<ReferencingItemInfo>())
                        .Where(r => !ConversionComponentSupport.SameId(r.Id, context.Page.Id.ToString()))
                        .Where(r => r.Path == null || (!r.Path.StartsWith(pagePath, StringComparison.OrdinalIgnoreCase)
                            && (datasourcePath.Length == 0 || !r.Path.StartsWith(datasourcePath, StringComparison.OrdinalIgnoreCase)))).ToList();
                    // Referrers beyond the returned list are added on top: a total of 25 with 20
                    // returned and 3 visible counts 3 + 5 = 8.
                    count += visible.Count + Math.Max(0, info.TotalReferenceCount - (info.ReferencingItems?.Count ?? 0));
                    names.AddRange(visible.Select(r => r.Name));
                }
                item.ExternalReferrerCount = count;
                // At most five distinct names are kept for display.
                item.ExternalReferrers = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Take(5).ToList();
            }
            catch (Exception ex)
            {
                // A failed check is logged and the item keeps its default counts.
                _traceLog.Warn<ComponentConversionPlanner>("Component conversion: referrer check failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ notes and content

        private void AddNotes(ConversionPlan plan, PlanContext context)
        {
            // Only components merged into an item count, so a child-role source in a merge is not
            // named as shared.
            var mergedIds = new HashSet<string>(plan.Items.SelectMany(i => i.SourceComponentIds).Select(ConversionComponentSupport.NormalizeId), StringComparer.OrdinalIgnoreCase);
            var shared = context.Sources.Where(s => s.Data.IsShared && mergedIds.Contains(s.Key)).ToList();
            if (shared.Count > 0)
            {
                // Referrers of shared items are summed for the note.
                int others = plan.Items.Where(i => i.IsShared).Sum(i => i.ExternalReferrerCount);
                // Up to three names then a count: five shared components read "'A', 'B', 'C' and 2
                // more".
                string names = string.Join(", ", shared.Take(3).Select(s => "'" + s.Name + "'")) + (shared.Count > 3 ? $" and {shared.Count - 3} more" : string.Empty);
                plan.Notes.Add(new ConversionNote
                {
                    Kind = "info",
                    Code = "shared-local-copy",
                    Text = shared.Count == 1
                        ? names + " is shared. This page gets its own copy; the shared item" + (others > 0 ? $" and the {others} other item(s) using it stay" : " stays") + " unchanged."
                        : names + " are shared. This page gets its own copies; the shared items" + (others > 0 ? $" and the {others} other item(s) using them" : string.Empty) + " stay unchanged."
                });
            }

            // Non-shared items with external referrers get a warning naming up to three of them.
            foreach (var item in plan.Items.Where(i => !i.IsShared && i.ExternalReferrerCount > 0))
                plan.Notes.Add(new ConversionNote
                {
                    Kind = "warning",
                    Code = "local-referrers",
                    Text = $"'{item.Name}' is also linked from {item.ExternalReferrerCount} other item(s)" + (item.ExternalReferrers.Count > 0 ? " (" + string.Join(", ", item.ExternalReferrers.Take(3)) + ")" : string.Empty) + ". Its content is deleted by the conversion, so those links will break."
                });

            // A merged component sits where the first of the merged components sits.
            if (plan.Mode == "merge" && plan.Items.Count == 1)
            {
                // The anchor is found by item key; the item's own name is the fallback.
                var anchor = context.Sources.FirstOrDefault(s => s.Key == plan.Items[0].Key);
                plan.Notes.Add(new ConversionNote { Code = "merge-position", Text = "The merged component takes the place of '" + ((anchor != null ? anchor.Name : null) ?? plan.Items[0].Name) + "'." });
            }

            // Item-backed components exist per language version, so only the page language is
            // converted; otherwise other languages with their own layout are listed.
            if (context.Sources.Any(s => ConversionComponentSupport.IsItemBacked(s.Data)))
            {
                plan.Notes.Add(new ConversionNote { Code = "per-language-structure", Text = "Components on this page exist per language version. The conversion applies to " + context.Language + " only." });
            }
            else
            {
                var others = GetReplicatedLanguages(context);
                if (others.Count > 0)
                    plan.Notes.Add(new ConversionNote { Code = "layout-languages", Text = "This page has its own layout per language. The component is replaced in " + string.Join(", ", others) + " as well." });
            }
            // The version note appears only when more than one language is written.
            if (plan.Languages.Count > 1)
                plan.Notes.Add(new ConversionNote { Code = "latest-version", Text = "Only the latest version of each language is copied. The new component's workflow state comes from its template." });
            // This note is added to every plan.
            plan.Notes.Add(new ConversionNote { Code = "history", Text = "Field history, AI change highlights and translation status stay with the old component." });
        }

        /// The other languages of the page whose own final layout holds a component being converted.
        private List<string> GetReplicatedLanguages(PlanContext context)
        {
            // Other page languages whose own final layout holds a converted component.
            var others = new List<string>();
            // Without final-layout-owned sources no language needs checking.
            var sources = context.Sources.Where(s => ConversionComponentSupport.IsFinalLayoutOwned(s.Data)).ToList();
            if (sources.Count == 0)
                return others;
            // Every other language version of the page is checked with a provider for that
            // version; any failure skips that language silently.
            foreach (var version in ContractComponentReads.LanguageVersionsOf(context.Page))
            {
                if (string.Equals(version.LanguageName, context.Language, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // Each version may hold its own layout, so the component is looked up in that version.
                    var provider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(version));
                    // A language is listed when any source is final-layout-owned there.
                    if (sources.Any(s => ConversionComponentSupport.IsFinalLayoutOwned(provider?.GetComponent(s.Id))))
                        others.Add(version.LanguageName);
                }
                catch
                {
                }
            }
            return others;
        }

        // ------------------------------------------------------------------ the AI refinement

        private async Task RefineAsync(ConversionPlan plan, PlanContext context, ConversionPlanRequest request, String userName, CancellationToken cancellationToken)
        {
            // One AI call per group; errors are collected so one failed group does not stop the
            // others.
            var errors = new List<string>();
            foreach (var group in plan.Groups)
            {
                // Cancellation is checked before each group's call.
                cancellationToken.ThrowIfCancellationRequested();
                var items = plan.Items.Where(i => i.GroupKey == group.Key).ToList();
                // The representative drives the slot order and, in a merge, receives the role
                // suggestions.
                var representative = items.FirstOrDefault(i => IsActiveItem(request, group, i)) ?? items.FirstOrDefault();
                if (representative == null)
                    continue;
                // Decides whether merge sources are described and role suggestions applied.
                bool mergeMode = plan.Mode == "merge";

                var (input, aiContext) = BuildAiInput(plan, context, group, items, representative, mergeMode, request);
                // A failed call leaves this group's mapping, children and values as they were.
                var (reply, failure) = await _ai.SuggestMappingAsync(input, aiContext, userName, plan.ModelId, plan.AiCalls, cancellationToken);
                if (failure != null)
                {
                    errors.Add(failure);
                    continue;
                }

                // Field suggestions rewrite the group's rows in place and return the generated
                // texts per target field, item key and language.
                var generated = ApplyFieldSuggestions(group, reply);
                ApplyChildSuggestions(context, items, reply);
                // Roles apply only in a merge, to its single item; they may narrow
                // SourceComponentIds, which the source selection below then reflects.
                if (mergeMode)
                    ApplyRoleSuggestions(context, representative, reply);

                foreach (var item in items)
                {
                    var sources = context.Sources.Where(s => item.SourceComponentIds.Any(id => ConversionComponentSupport.SameId(id, s.Id))).ToList();
                    // Only rows the AI just touched are recomputed; client and name-based rows
                    // keep their values.
                    foreach (var row in group.Mappings.Where(r => r.Origin == "ai"))
                    {
                        var target = context.Target.Fields.FirstOrDefault(f => f.Id == row.TargetFieldId);
                        if (target == null)
                            continue;
                        if (row.Mode == "generate")
                        {
                            // A component that was not sent a distribution keeps empty slots rather than being
                            // handed another component's text.
                            Dictionary<string, string> values = null;
                            // Texts for this item come only from its own entry; without one the
                            // slots are cleared.
                            if (generated.TryGetValue(row.TargetFieldId, out var byComponent))
                                byComponent.TryGetValue(item.Key, out values);
                            SetWrittenValues(context, item, target, values);
                        }
                        else
                        {
                            // A non-generated row first clears written values in every language,
                            // then is previewed from the item's sources.
                            SetWrittenValues(context, item, target, null);
                            item.TargetValues[target.Id.ToString("D")] = PreviewRow(context, group, row, sources);
                        }
                    }
                }
            }
            // Applied when at least one group succeeded: two groups with one error count as
            // applied, two errors do not.
            plan.AiApplied = errors.Count < plan.Groups.Count;
            // Only the first distinct error is shown.
            plan.AiError = errors.Count > 0 ? errors.Distinct().First() : null;
        }

        /// The slots one rewrite suggestion is distributed to: the current component, then the other
        /// components of the group in the page language, then each of their other languages. A generated
        /// text costs model output, so the budget is deliberately small.
        private static List<(ConversionPlanItem Item, string Language)> PickSlots(List<ConversionPlanItem> items, ConversionPlanItem representative, string pageLanguage)
        {
            // The representative comes first, the other items keep their order.
            var current = items.Where(i => i == representative).Concat(items.Where(i => i != representative)).ToList();
            // The page-language slot of every item comes before any other language.
            var slots = current.Select(i => (i, pageLanguage)).ToList();
            foreach (var item in current)
                foreach (var language in item.Languages.Where(l => !string.Equals(l, pageLanguage, StringComparison.OrdinalIgnoreCase)))
                    slots.Add((item, language));
            // For a page in en, a representative in en, de and fr and another item in en and de,
            // the slots are en, en, de, fr, de; the list is cut at twelve.
            return slots.Take(MaxWrittenSlots).ToList();
        }

        /// The current value of every source field of an item in one language, for the prompt.
        private Dictionary<string, string> GetPromptSources(PlanContext context, ConversionPlanGroup group, ConversionPlanItem item, string language)
        {
            // Keyed by source option key case-insensitively; only options this item has a preview
            // for are included.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool isPageLanguage = string.Equals(language, context.Language, StringComparison.OrdinalIgnoreCase);
            foreach (var option in group.SourceFields)
            {
                // In a merge the item only previews merged components, so options of child-role
                // sources are skipped.
                if (!item.SourceValues.TryGetValue(option.Key, out var preview))
                    continue;
                // In the page language only values present are sent, through GetPromptValue.
                if (isPageLanguage)
                {
                    if (preview.HasValue)
                        values[option.Key] = GetPromptValue(context, item, option, preview);
                }
                else
                {
                    // Other languages send only text, rich-text and link fields, read from the
                    // datasource in that language and cut to 4000 characters.
                    string category = FieldTypeCompatibility.GetCategory(option.Type);
                    if (category != "text" && category != "rich-text" && category != "link")
                        continue;
                    // An option without a component reads from the item's anchor.
                    var source = option.ComponentId != null ? context.Sources.FirstOrDefault(s => s.Key == option.ComponentId) : context.Sources.FirstOrDefault(s => ConversionComponentSupport.SameId(s.Id, item.AnchorComponentId));
                    string raw = _fieldService.GetOwnValue(ReadDatasource(context, source?.Data, language), option.FieldId);
                    if (raw != null)
                        values[option.Key] = ConversionText.Truncate(_fieldService.GetPromptText(option.Type, raw), 4000);
                }
            }
            return values;
        }

        private (ConversionAiMappingInput, AiMappingContext) BuildAiInput(ConversionPlan plan, PlanContext context, ConversionPlanGroup group, List<ConversionPlanItem> items, ConversionPlanItem representative, bool mergeMode, ConversionPlanRequest request)
        {
            // Collects the keys and types of target fields, source options, placeholders and, in a
            // merge, every source, alongside the prompt input.
            var aiContext = new AiMappingContext();
            foreach (ConversionFieldInfo field in context.Target.Fields)
                aiContext.TargetFields[field.Id.ToString("D")] = field.Type;
            foreach (var option in group.SourceFields)
                aiContext.SourceFields[option.Key] = option.Type;
            foreach (var placeholder in context.Target.Placeholders)
                aiContext.Placeholders[placeholder.Name] = new HashSet<Guid>(placeholder.AllowedTypes.Select(t => t.Id));
            if (mergeMode)
                foreach (var source in context.Sources)
                    aiContext.MergeSources[source.Key] = source.TypeId;

            var input = new ConversionAiMappingInput
            {
                Mode = plan.Mode,
                Language = context.Language,
                Instructions = ConversionAiParsing.CleanInstructions(request?.Instructions),
                TargetTypeName = context.Target.Name,
                SourceTypeName = group.SourceTypeName
            };
            // Rows in an AI mode, whose current client values are sent per slot.
            var aiRows = group.Mappings.Where(r => ConversionModes.IsAi(r.Mode)).ToList();

            // Every component is described for each of its slots, one language each.
            var targeted = PickSlots(items, representative, context.Language).GroupBy(s => s.Item1).ToList();
            // One component entry per item that got slots, indexed by its item key.
            foreach (var itemGroup in targeted)
            {
                var item = itemGroup.Key;
                // Records the languages each item may be written in.
                aiContext.Slots[item.Key] = new HashSet<string>(itemGroup.Select(s => s.Item2), StringComparer.OrdinalIgnoreCase);
                input.Components.Add(new
                {
                    index = item.Key,
                    name = item.Name,
                    targets = itemGroup.Select(slot => new
                    {
                        language = slot.Item2,
                        // The source fields with what they hold in this language.
                        sources = GetPromptSources(context, group, item, slot.Item2),
                        // What the user already holds for the AI rows in this language.
                        current = aiRows.Select(r => r.TargetFieldId.ToString("D"))
                            .Select(key => new { key, values = GetCurrentValues(request, item.Key, key) })
                            .Where(e => e.values.ContainsKey(slot.Item2))
                            .ToDictionary(e => e.key, e => ConversionText.Truncate(e.values[slot.Item2], 4000))
                    })
                });
            }
            aiContext.DefaultComponent = representative.Key;
            aiContext.DefaultLanguage = context.Language;

            // Target fields are sent with their writable flag, which ApplyClientRows also uses to
            // allow generation.
            input.TargetFields.AddRange(context.Target.Fields.Select(f => new { key = f.Id.ToString("D"), name = f.DisplayName, type = f.Type, section = f.Section, writable = f.Writable }));
            input.SourceFields.AddRange(group.SourceFields.Select(o => new { key = o.Key, component = o.ComponentName, name = o.DisplayName, type = o.Type }));
            foreach (ConversionFieldInfo field in context.Target.Fields)
            {
                string targetKey = field.Id.ToString("D");
                // Lists, per target field, the source keys whose deterministic mode is not "none".
                input.Compatible.Add(new { field = targetKey, modes = group.Compatibility.TryGetValue(targetKey, out var modes) ? modes.Where(x => x.Value != "none").Select(x => x.Key).ToList() : new List<string>() });
            }
            // The current mapping as built and as the client adjusted it.
            input.CurrentMapping.AddRange(group.Mappings.Select(row => new { targetFieldId = row.TargetFieldId.ToString("D"), mode = row.Mode, source = row.SourceKey, uses = row.Uses, instruction = row.Instruction, origin = row.Origin }));
            input.Placeholders.AddRange(context.Target.Placeholders.Select(p => new { name = p.Name, allowedTypes = p.AllowedTypes.Select(t => new { id = t.Id.ToString("D"), name = t.Name }) }));
            // The fields of every component type a placeholder of the target can take.
            foreach (var type in context.Target.Placeholders.SelectMany(p => p.AllowedTypes).GroupBy(t => t.Id).Select(g => g.First()).Take(MaxComponentTypes))
            {
                // Fields of each placeholder type come from the per-type cache, deduplicated by
                // id.
                var childFields = GetFieldsForType(context, type.Id).GroupBy(f => f.Id).Select(g => g.First()).ToList();
                aiContext.TypeFields[type.Id] = childFields.ToDictionary(f => f.Id.ToString("D"), f => f.Type, StringComparer.OrdinalIgnoreCase);
                input.ComponentTypes.Add(new { id = type.Id.ToString("D"), name = type.Name, fields = childFields.Select(f => new { key = f.Id.ToString("D"), name = f.DisplayName, type = f.Type, writable = FieldTypeCompatibility.CanGenerate(f.Type) }) });
            }

            // Children are described with their fields and current content, within a shared content budget.
            var childBudget = new ContentBudget { Remaining = MaxChildSlots };
            // Children are described per item in that item's slot languages; the budget is shared
            // by all children and, after them, the merge sources.
            foreach (var itemGroup in targeted)
            {
                var languages = itemGroup.Select(s => s.Item2).ToList();
                foreach (var child in itemGroup.Key.Children)
                {
                    // Every child is registered with its type even when the budget leaves its
                    // content undescribed.
                    aiContext.Children[child.ComponentId] = child.TypeId;
                    // Fields and values are null when the budget is too small or the child has no
                    // datasource, and the entry is still sent.
                    var (sources, targets) = DescribeContent(context, aiContext, child.ComponentId, child.TypeId, languages, childBudget);
                    input.Children.Add(new
                    {
                        index = child.ComponentId,
                        parent = itemGroup.Key.Key,
                        name = child.Name,
                        type = child.TypeName,
                        typeId = child.TypeId.ToString("D"),
                        action = child.Action,
                        placeholder = child.TargetPlaceholder,
                        sources,
                        targets
                    });
                }
            }

            // Merge sources are described in the representative's languages with whatever budget
            // the children left.
            if (mergeMode)
            {
                var representativeLanguages = targeted.Where(g => g.Key == representative).SelectMany(g => g.Select(s => s.Item2)).ToList();
                foreach (var source in context.Sources)
                {
                    var (fields, values) = DescribeContent(context, aiContext, source.Key, source.TypeId, representativeLanguages, childBudget);
                    input.MergeSources.Add(new
                    {
                        index = source.Key,
                        name = source.Name,
                        type = source.TypeName,
                        typeId = source.TypeId.ToString("D"),
                        role = representative.SourceRoles.FirstOrDefault(r => r.ComponentId == source.Key)?.Role,
                        sources = fields,
                        current = values
                    });
                }
            }
            return (input, aiContext);
        }

        /// The fields of a component and, in each language given, what it holds there right now. Text and
        /// links are sent in full; every other value only in the page's language, as its preview text.
        private (List<object> fields, List<object> values) DescribeContent(PlanContext context, AiMappingContext aiContext, string componentId, Guid typeId, List<string> languages, ContentBudget budget)
        {
            // Each language needs one unit: with 3 left and two languages the component is
            // described and 1 remains; the next one with two languages gets nulls.
            if (languages.Count == 0 || budget.Remaining < languages.Count)
                return (null, null);
            // The component is looked up again by id through the provider.
            var component = context.Provider.GetComponent(componentId);
            var page = ReadDatasource(context, component, context.Language);
            // Without a page-language datasource nothing is described and no budget is spent.
            if (page == null)
                return (null, null);
            budget.Remaining -= languages.Count;
            // Fields come from the page-language datasource, schema-filtered and deduplicated by
            // id.
            var fields = FilterBySchema(context, typeId, _fieldService.GetItemFields(page)).GroupBy(f => f.Id).Select(g => g.First()).ToList();
            aiContext.ComponentFields[componentId] = fields.ToDictionary(f => f.Id.ToString("D"), f => f.Type, StringComparer.OrdinalIgnoreCase);
            aiContext.ComponentLanguages[componentId] = new HashSet<string>(languages, StringComparer.OrdinalIgnoreCase);
            var values = new List<object>();
            foreach (string language in languages)
            {
                bool isPageLanguage = string.Equals(language, context.Language, StringComparison.OrdinalIgnoreCase);
                // Other languages are read through the context cache.
                var ownValues = isPageLanguage ? page : ReadDatasource(context, component, language);
                var valuesByField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in fields)
                {
                    string raw = _fieldService.GetOwnValue(ownValues, field.Id);
                    if (raw == null)
                        continue;
                    string category = FieldTypeCompatibility.GetCategory(field.Type);
                    // Text, rich-text and link values are cut to 4000 characters; other values are
                    // sent only in the page language, as preview text or "(has a value)".
                    if (category == "text" || category == "rich-text" || category == "link")
                        valuesByField[field.Id.ToString("D")] = ConversionText.Truncate(_fieldService.GetPromptText(field.Type, raw), 4000);
                    else if (isPageLanguage)
                        valuesByField[field.Id.ToString("D")] = _fieldService.BuildPreview(field.Type, raw, context.StoreId, context.Language)?.Text ?? "(has a value)";
                }
                values.Add(new { language, values = valuesByField });
            }
            return (fields.Select(f => (object)new { key = f.Id.ToString("D"), name = f.DisplayName, type = f.Type }).ToList(), values);
        }

        private string GetPromptValue(PlanContext context, ConversionPlanItem item, ConversionSourceOption option, ConversionValuePreview preview)
        {
            // Non-text values are described by preview text, or "(image)" when only an image URL
            // exists, otherwise "(has a value)".
            string category = FieldTypeCompatibility.GetCategory(option.Type);
            if (category != "text" && category != "rich-text" && category != "link")
                return preview.Text ?? (preview.ImageUrl != null ? "(image)" : "(has a value)");
            // An option without a component reads from the item's anchor.
            var source = option.ComponentId != null ? context.Sources.FirstOrDefault(s => s.Key == option.ComponentId) : context.Sources.FirstOrDefault(s => ConversionComponentSupport.SameId(s.Id, item.AnchorComponentId));
            string raw = _fieldService.GetOwnValue(source?.Datasource, option.FieldId);
            // The raw value is sent as prompt text cut to 4000 characters, falling back to the
            // preview text.
            return raw != null ? ConversionText.Truncate(_fieldService.GetPromptText(option.Type, raw), 4000) : preview.Text;
        }

        private static Dictionary<Guid, Dictionary<string, Dictionary<string, string>>> ApplyFieldSuggestions(ConversionPlanGroup group, AiMappingReply reply)
        {
            // Generated texts keyed target field id, then item key, then language.
            var generated = new Dictionary<Guid, Dictionary<string, Dictionary<string, string>>>();
            foreach (var suggestion in reply.Fields)
            {
                // A suggestion naming a target field the group has no row for is ignored.
                var row = group.Mappings.FirstOrDefault(r => r.TargetFieldId == suggestion.TargetFieldId);
                if (row == null)
                    continue; // the AI named a field that was not offered
                // Only the fields that are about to be generated keep their distribution.
                row.SourceKey = suggestion.Mode == "empty" || suggestion.Mode == "generate" ? null : suggestion.SourceKey;
                row.Mode = suggestion.Mode;
                if (!ConversionModes.IsAi(suggestion.Mode))
                    row.Instruction = null;
                // Uses are kept only for generated rows.
                row.Uses = suggestion.Mode == "generate" ? suggestion.Uses : null;
                row.Reason = suggestion.Reason;
                // Marking the row "ai" makes RefineAsync recompute its values for every item.
                row.Origin = "ai";
                if (suggestion.Mode == "generate")
                    generated[row.TargetFieldId] = suggestion.Values;
            }
            return generated;
        }

        /// The AI names a child by its component id; a child it did not name takes the suggestion made for the
        /// first child of the same type. A child that is moved is only changed by another move.
        private void ApplyChildSuggestions(PlanContext context, List<ConversionPlanItem> items, AiMappingReply reply)
        {
            // The first suggestion for each normalized child id wins.
            var byComponent = new Dictionary<string, AiChildSuggestion>(StringComparer.OrdinalIgnoreCase);
            foreach (var suggestion in reply.Children)
            {
                string key = ConversionComponentSupport.NormalizeId(suggestion.ComponentId);
                if (!byComponent.ContainsKey(key))
                    byComponent[key] = suggestion;
            }
            // For each child type, the suggestion of the first child in item order that got its
            // own suggestion.
            var byType = new Dictionary<Guid, AiChildSuggestion>();
            foreach (var child in items.SelectMany(i => i.Children))
                if (byComponent.TryGetValue(ConversionComponentSupport.NormalizeId(child.ComponentId), out var chosen) && !byType.ContainsKey(child.TypeId))
                    byType[child.TypeId] = chosen;

            foreach (var child in items.SelectMany(i => i.Children))
            {
                // A child without its own suggestion takes the one for its type, if any.
                var suggestion = byComponent.TryGetValue(ConversionComponentSupport.NormalizeId(child.ComponentId), out var direct)
                    ? direct
                    : byType.TryGetValue(child.TypeId, out var sameType) ? sameType : null;
                // Children without a suggestion stay unchanged, and a moved child changes only for
                // another move.
                if (suggestion == null || child.Action == "move" && suggestion.Action != "move")
                    continue;
                child.Action = suggestion.Action;
                child.TargetPlaceholder = suggestion.Placeholder;
                child.TargetTypeId = suggestion.TargetTypeId;
                child.Reason = "Suggested by AI";
                // A conversion rebuilds the nested plan; only a child with its own suggestion
                // receives generated texts, so borrowed suggestions map fields without another
                // child's text.
                if (suggestion.Action == "convert" && suggestion.TargetTypeId.HasValue)
                {
                    var data = context.Provider.GetComponent(child.ComponentId);
                    // The type name comes from the types the target's placeholders allow; it is
                    // null when none matches.
                    child.TargetTypeName = context.Target.Placeholders.SelectMany(p => p.AllowedTypes).FirstOrDefault(t => t.Id == suggestion.TargetTypeId.Value)?.Name;
                    child.Nested = data != null ? BuildNestedPlan(context, data, suggestion.TargetTypeId.Value) : null;
                    ApplyNestedFields(child.Nested, suggestion.Fields, direct != null ? child.ComponentId : null);
                }
                else
                {
                    // Any other action drops the nested plan and type name.
                    child.TargetTypeName = null;
                    child.Nested = null;
                }
            }
        }

        /// The field suggestions for a converted child, with the generated values for that child per language.
        private static void ApplyNestedFields(ConversionNestedPlan nested, List<AiFieldSuggestion> fields, string componentId)
        {
            // Nothing happens without a nested plan or field suggestions.
            if (nested == null || fields == null)
                return;
            foreach (var field in fields)
            {
                var target = nested.TargetFields.FirstOrDefault(f => f.Id == field.TargetFieldId);
                // Suggestions for fields the nested target lacks are ignored.
                if (target == null)
                    continue;
                var row = nested.Mappings.FirstOrDefault(r => r.TargetFieldId == field.TargetFieldId);
                // A suggested field without a row gets a new one.
                if (row == null)
                {
                    row = new ConversionMappingRow { TargetFieldId = field.TargetFieldId };
                    nested.Mappings.Add(row);
                }
                bool isGenerate = field.Mode == "generate";
                row.Mode = field.Mode;
                row.SourceKey = isGenerate || field.Mode == "empty" ? null : field.SourceKey;
                row.Uses = isGenerate ? field.Uses : null;
                row.Reason = field.Reason;
                row.Origin = "ai";
                // Generated texts for this component are keyed by language and stored as language,
                // then target field id, then shaped text.
                if (isGenerate && componentId != null && field.Values.TryGetValue(componentId, out var byField))
                    foreach (var value in byField)
                    {
                        if (!nested.Values.TryGetValue(value.Key, out var byTarget))
                            nested.Values[value.Key] = byTarget = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        byTarget[target.Id.ToString("D")] = ConversionAiParsing.ShapeRewrite(value.Value, target.Type);
                    }
            }
        }

        private void ApplyRoleSuggestions(PlanContext context, ConversionPlanItem item, AiMappingReply reply)
        {
            foreach (var suggestion in reply.Sources)
            {
                // Suggestions for components without a role here are ignored.
                var role = item.SourceRoles.FirstOrDefault(r => ConversionComponentSupport.SameId(r.ComponentId, suggestion.ComponentId));
                if (role == null)
                    continue;
                role.Role = suggestion.Role;
                // Placeholder and type id are kept only for a "child" role.
                role.TargetPlaceholder = suggestion.Role == "child" ? suggestion.Placeholder : null;
                role.TargetTypeId = suggestion.Role == "child" ? suggestion.TargetTypeId : null;
                // A child role with a type id gets a nested plan with this component's generated
                // texts.
                if (role.TargetTypeId.HasValue)
                {
                    var data = context.Provider.GetComponent(role.ComponentId);
                    role.TargetTypeName = context.Target.Placeholders.SelectMany(p => p.AllowedTypes).FirstOrDefault(t => t.Id == role.TargetTypeId.Value)?.Name;
                    role.Nested = data != null ? BuildNestedPlan(context, data, role.TargetTypeId.Value) : null;
                    ApplyNestedFields(role.Nested, suggestion.Fields, role.ComponentId);
                }
                else
                {
                    role.TargetTypeName = null;
                    role.Nested = null;
                }
            }
            // A component that became a child is no longer merged into this item.
            var childSources = new HashSet<string>(item.SourceRoles.Where(r => r.Role == "child").Select(r => r.ComponentId), StringComparer.OrdinalIgnoreCase);
            // Rebuilt from every source except child-role ones, in load order; the item's source
            // previews built earlier are left as they were.
            item.SourceComponentIds = context.Sources.Where(s => !childSources.Contains(s.Key)).Select(s => s.Id).ToList();
        }

        // ------------------------------------------------------------------ preview

        /// The preview of one value, raw included for rewrites so the write does not have to interpret the formatted text.
        public async Task<ConversionPreviewResponse> PreviewAsync(ConversionPreviewRequest request, ContentItemDescriptor page, string userName, CancellationToken cancellationToken)
        {
            // Unlike BuildPlanAsync, problems are returned as errors in the response instead of
            // thrown.
            if (request == null || page == null || string.IsNullOrWhiteSpace(request.SourceComponentId))
                return new ConversionPreviewResponse { Error = "Nothing to preview." };
            if (string.IsNullOrWhiteSpace(page.StoreId) || string.IsNullOrWhiteSpace(page.LanguageName) || page.LanguageName == "*")
                return new ConversionPreviewResponse { Error = "The page names no content store or concrete language." };
            // A null provider leads to a null source and the not-found error below.
            var provider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(page));
            var source = provider?.GetComponent(request.SourceComponentId);
            if (source?.DataSourceItem == null || source.DataSourceItem.Id == Guid.Empty)
                return new ConversionPreviewResponse { Error = "The source component was not found." };

            // A minimal context without target or schema, so the fields here are not
            // schema-filtered.
            var context = new PlanContext { Page = page, Provider = provider, StoreId = page.StoreId, Language = page.LanguageName };
            var values = ReadDatasource(context, source, page.LanguageName);
            var targetType = _fieldService.ResolveTargetType(page.StoreId, request.TargetTypeId, provider);
            // Target and source fields are looked up by id among all fields of the type and of the
            // datasource.
            var target = _fieldService.GetTypeFields(targetType).FirstOrDefault(f => f.Id == request.TargetFieldId);
            var sourceField = _fieldService.GetItemFields(values).FirstOrDefault(f => f.Id == request.SourceFieldId);
            if (target == null || sourceField == null)
                return new ConversionPreviewResponse { Error = "The field was not found." };

            string raw = _fieldService.GetOwnValue(values, request.SourceFieldId);
            // A missing mode means copy; the mode is lower-cased but not trimmed.
            string mode = (request.Mode ?? "copy").ToLowerInvariant();
            // No source value, or an empty mode, previews as an empty value.
            if (raw == null || mode == "empty")
                return new ConversionPreviewResponse { Preview = new ConversionValuePreview { HasValue = false, Text = string.Empty } };

            if (mode == "rewrite")
            {
                // Rewrites need compatible text types and a configured AI service.
                if (!FieldTypeCompatibility.CanRewrite(sourceField.Type, target.Type))
                    return new ConversionPreviewResponse { Error = "Only text can be rewritten into text fields." };
                if (_ai == null)
                    return new ConversionPreviewResponse { Error = "No AI model is configured." };
                // A single job keyed "preview", whose text is looked up under that key.
                var job = new ConversionRewriteJob
                {
                    Key = "preview",
                    ComponentName = ConversionComponentSupport.GetDisplayName(source),
                    TargetTypeName = Ixrovik.Operations.ContractRowReads.Describe(page.StoreId, request.TargetTypeId, page.LanguageName)?.DisplayName,
                    TargetFieldName = target.DisplayName,
                    TargetType = target.Type,
                    SourceFieldName = sourceField.DisplayName,
                    SourceType = sourceField.Type,
                    SourceText = _fieldService.GetPromptText(sourceField.Type, raw),
                    Instruction = request.Instruction
                };
                var (texts, error) = await _ai.RewriteAsync(new List<ConversionRewriteJob> { job }, page.LanguageName, userName, request.ModelId, cancellationToken);
                // No text under "preview" reports the service's error, or a generic message.
                if (texts == null || !texts.TryGetValue("preview", out string text))
                    return new ConversionPreviewResponse { Error = error ?? "No rewrite was returned." };
                var preview = _fieldService.BuildPreview(target.Type, text, page.StoreId, page.LanguageName);
                // Raw keeps the returned text so the write does not have to parse the rendered
                // preview.
                preview.Raw = text;
                return new ConversionPreviewResponse { Preview = preview };
            }

            // Every mode other than empty and rewrite is previewed as a deterministic conversion
            // to the target type.
            string converted = _fieldService.ConvertValue(sourceField.Type, raw, target.Type);
            return new ConversionPreviewResponse { Preview = _fieldService.BuildPreview(target.Type, converted, page.StoreId, page.LanguageName) };
        }
    }
}
