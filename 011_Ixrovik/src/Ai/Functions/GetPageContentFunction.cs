/*
 * Reads one page at an exact coordinate (store, page GUID, language, version) and returns JSON
 * with the page's fields, its layout and placeholders, each component with its datasource
 * coordinate and fields, and a coverage count. ExecuteAsync parses the arguments, and
 * GetContentFunc runs GetContentAs once per sibling reader, each under that reader's impersonation
 * and acting subject. The answer stands only if every reader produced byte-identical JSON. While
 * the JSON is written, WriteEditableTarget and WriteLayoutExpectation collect the writable items
 * and the layout snapshot in a PageReadReport. That report is committed to the revision ledger
 * only after all readers agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// A tool function for the agent. Every read runs under the initiating human's name rather than the
/// agent's own account, and only targets with a paired editable snapshot are reported as
/// changeable.
/// </summary>
public class GetPageContentFunction : BaseAgentFunction
{
    private readonly ComponentProviders.SchemaProviders.SchemaFactory _schemaFactory;
    private readonly ComponentProviders.ComponentsProviderFactory _componentsProviderFactory;
    private readonly IAgentAccessService _agentAccessService;
    private readonly IEditorItemModelBuilder _editorItemModelBuilder;
    /// <summary>
    /// Taken from the constructor or else from the service locator, so it can end up null when
    /// neither supplies one. It is passed to the unfenced-save checks and to the system-field
    /// overlay.
    /// </summary>
    private readonly Ixrovik.Content.Contracts.IContentExtensions _extensions;
    /// <summary>
    /// Fixed to the agent writer; serializes each field of an editable model into the fields array.
    /// </summary>
    private readonly EditorModel.EditorItemPayloadWriter _payloadWriter = EditorModel.EditorItemPayloadWriter.Agent;
    /// <summary>
    /// JSON property that marks a placeholder held by a component rather than by the page root.
    /// </summary>
    internal const string InComponentField = "inComponent";
    /// <summary>
    /// Written as coverage.notListed in every successful response, alongside the listed and
    /// read-only component counts.
    /// </summary>
    internal const string CoverageNotListed =
        "Items embedded in a rich-text field (embedded entries, inline blocks) are part of the field " +
        "value, not components: they are not listed here and a change to every component does not reach " +
        "them. A component listed with readOnlyReason cannot be changed. Name both when you report what " +
        "a change covered.";

    /// <summary>
    /// When editorItemModelBuilder is null it is not an IEditableEditorItemModelBuilder. Every
    /// target then becomes read-only with the refusal that paired editable reads are unsupported.
    /// </summary>
    public GetPageContentFunction(
        ComponentProviders.SchemaProviders.SchemaFactory schemaFactory,
        ComponentProviders.ComponentsProviderFactory componentsProviderFactory,
        Ixrovik.ITraceLog traceLog,
        IAgentAccessService agentAccessService,
        Operations.AgentLookupOptions lookupOptions = null,
        IEditorItemModelBuilder editorItemModelBuilder = null,
        Ixrovik.Content.Contracts.IContentExtensions extensions = null) : base(traceLog)
    {
        _schemaFactory = schemaFactory;
        _componentsProviderFactory = componentsProviderFactory;
        _agentAccessService = agentAccessService;
        _editorItemModelBuilder = editorItemModelBuilder;
        // An explicitly passed extensions object wins; the locator is consulted only when none was
        // given, and a null provider yields null.
        _extensions = extensions
                      ?? DependencyInjection.ServiceLocator.ServiceProvider
                          ?.GetService(typeof(Ixrovik.Content.Contracts.IContentExtensions)) as Ixrovik.Content.Contracts.IContentExtensions;
    }

    public override string FunctionName => "get-page-content";
    public override string Description =>
        "Returns authoring fields for one exact page coordinate and its components. " +
        "Supply coordinateVersion 1, exact store, page GUID, language and version. " +
        "page.layout names the layout layer read and the page's placeholders with the " +
        "component types each accepts; each component names its type, its fields and its exact " +
        "datasource coordinate, in page order. " +
        "A target that cannot be changed carries readOnlyReason. coverage states how many " +
        "components are listed, how many of them are read-only and what is not listed as a " +
        "component; say so when you report a change to every component. " +
        "Read a page before you change it or its components. Field values are shown in the " +
        "canonical spelling edit-fields takes back (true/false, ISO 8601 dates, " +
        "ixrovik:entry/... references, JSON links, images and lists).";
    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Five properties are required. componentId narrows the output to one component family, and
    /// layoutLayer chooses which layout snapshot is read and recorded; it defaults to final per its
    /// description.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["coordinateVersion"] = new()
                {
                    type = "integer",
                    description = "Required coordinate contract version. Must be 1."
                },
                ["store"] = new()
                {
                    type = "string",
                    description = "Required exact content store identity. Never inferred from the current editor."
                },
                ["pageId"] = new()
                {
                    type = "string",
                    description = "Required exact page item GUID. Paths are not accepted."
                },
                ["language"] = new()
                {
                    type = "string",
                    description = "Required exact page language/locale."
                },
                ["version"] = new()
                {
                    type = "integer",
                    description = "Required exact nonnegative page version. Zero is valid only when the store returns an exact unversioned coordinate."
                },
                ["componentId"] = new()
                {
                    type = "string",
                    description = "Optional exact opaque component identity owned by this page. Limits the response to it, its ancestors and descendants."
                },
                ["layoutLayer"] = new()
                {
                    type = "string",
                    description = "Optional layout layer to read: 'final' (default, this version's own layout) or 'shared' (the layout every version and language shares). Read the layer a component change names.",
                    Enum = new List<string>{"final", "shared"}
                }
            },
            required = new List<string>
            {
                "coordinateVersion", "store", "pageId", "language", "version"
            }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        // While the argument stream is still incomplete nothing is parsed or read, and null
        // signals that there is no result yet.
        if (!isComplete)
        {
            return null;
        }

        // The flag is true when parsing succeeded; when it is false, argumentsError carries the
        // message returned as the tool error.
        var parseError = GetPageContentArgumentsContract.TryParse(args, out var arguments, out var argumentsError);
        if (!parseError)
        {
            return new ToolCallResult { Error = argumentsError };
        }

        return await GetContentFunc(arguments, context, user);
    }

    /// <summary>
    /// Public entry that also serves callers that already hold parsed arguments. With two readers A
    /// and B, A's JSON is kept, and B's must match it exactly or the whole call is denied. An empty
    /// reader list skips the loop, returns null and commits nothing.
    /// </summary>
    public async Task<ToolCallResult> GetContentFunc(
        GetPageContentArgumentsContract.Arguments arguments,
        AgentFunctionCallContext context = null,
        User user = null)
    {
        if (arguments == null)
        {
            return new ToolCallResult { Error = "Invalid arguments" };
        }

        // Each name in this list is read for in turn, and every one must consent before anything
        // is shown.
        var readers = AgentToolReadGate.SiblingReadersOf(context, user);
        ToolCallResult answer = null;
        PageReadReport shown = null;
        foreach (var reader in readers)
        {
            var identity = await ResolveInitiatingIdentity(reader, readers, context);
            if (identity == null)
            {
                // One reader that cannot be refreshed is no licence to answer on behalf of the rest.
                return new ToolCallResult { Error = "Access denied" };
            }

            // Each reader gets a fresh report; only the first reader's report is kept, because
            // later answers must be identical to it anyway.
            var report = new PageReadReport();
            var result = await GetContentAs(arguments, context, identity, report);
            // The first failing reader ends the call with its own error, so a not-found or denied
            // read for any sibling is what the agent sees.
            if (result.Error != null)
            {
                return result;
            }

            // The comparison is ordinal over the whole JSON text, so any difference in fields,
            // read-only reasons or counts between readers counts as disagreement.
            if (answer == null)
            {
                (answer, shown) = (result, report);
            }
            else if (!string.Equals(answer.Json, result.Json, StringComparison.Ordinal))
            {
                // Another current name still reads the page, and what it reads is not the same page.
                return new ToolCallResult { Error = "Access denied" };
            }
        }

        // The agent was shown the page only now that every sibling consented to one answer, so the
        // ledger records the reads then and not while a cross-reader comparison could still throw a
        // shown answer away.
        shown?.CommitTo(AgentRevisionLedger.Current);
        return answer;
    }

    /// <summary>
    /// Builds the ledger coordinate from the row's own store, id, locale and version.
    /// </summary>
    private static Content.ContentEditCoordinate CoordinateOf(AgentItemRow row)
        => new(new Content.ContentItemAddress(row.StoreId, row.Id), row.Locale, row.Version);

    /// <summary>The exact datasource coordinate of <paramref name="component"/> when it lies in the store
    /// of <paramref name="page"/>; otherwise null.</summary>
    private static Content.ContentEditCoordinate ContentOf(ComponentProviders.ComponentData component, AgentItemRow page)
    {
        var reference = component?.DataSourceItem;
        // A reference without an id, a locale or a nonnegative version has no exact coordinate to
        // record.
        if (reference == null || reference.Id == Guid.Empty
                              || string.IsNullOrWhiteSpace(reference.Language) || reference.Version < 0)
        {
            return null;
        }

        // An empty store on the reference means the page's store. A reference naming another store
        // yields null, so the layout record never points outside the page store.
        var store = string.IsNullOrWhiteSpace(reference.StoreId) ? page.StoreId : reference.StoreId;
        return string.Equals(store, page.StoreId, StringComparison.Ordinal)
            ? new Content.ContentEditCoordinate(new Content.ContentItemAddress(store, reference.Id), reference.Language, reference.Version)
            : null;
    }

    /// <summary>
    /// Runs the whole read for one reader: page lookup, access checks, component tree, prefetch,
    /// optional narrowing, then the JSON. Any failure returns an error result before JSON is
    /// written.
    /// </summary>
    private async Task<ToolCallResult> GetContentAs(
        GetPageContentArgumentsContract.Arguments arguments,
        AgentFunctionCallContext context,
        InitiatingIdentity identity,
        PageReadReport report)
    {
        // The identity these reads run for, the initiating human's, as an ambient fact for the whole
        // read, so every access check names that subject rather than the agent's own login.
        using var subjectScope = new Users.ActingSubjectOverrideScope(identity.Subject);

        AgentItemRow page;
        using (EnterExecutionScope(identity.UserName))
        {
            // ReadExact returns null when any coordinate part is blank or no exact row exists;
            // both cases report not found.
            page = ReadExact(arguments.Store, arguments.PageId, arguments.Language, arguments.Version);
        }
        if (page == null)
        {
            return new ToolCallResult { Error = "Page not found at the exact requested coordinate" };
        }

        // Access is checked against the full sibling reader list carried by the identity, not just
        // this reader.
        if (!CanRead(page, identity))
        {
            return new ToolCallResult { Error = "Access denied" };
        }

        // Limited preview users may read only a page the access service hands back. It must match
        // by GUID, store, language and version; a null list or no match denies.
        if (context?.Session?.User?.IsLimitedPreviewUser ?? false)
        {
            var authorizedItems = await _agentAccessService.FilterAuthorizedItems(
                new[] { page.ToItemDescriptor() });
            if (authorizedItems?.Any(candidate =>
                    candidate != null && Guid.TryParse(candidate.Id, out var id)
                    && id == page.Id
                    && string.Equals(candidate.Database, page.StoreId, StringComparison.Ordinal)
                    && string.Equals(candidate.Language, page.Locale, StringComparison.Ordinal)
                    && candidate.Version == page.Version) != true)
            {
                return new ToolCallResult
                {
                    Error = "Access denied - page is not in review scope for limited preview user"
                };
            }
        }

        // The page's own component tree is read after page access has been established, under the
        // initiating human's name as well.
        var pageReference = ComponentProviders.ContractComponentReferences.ToComponentReference(page);
        // A null factory or a page without a provider leaves provider null, and GetComponents then
        // returns an empty list.
        ComponentProviders.IComponentsProvider provider;
        List<ComponentProviders.ComponentData> components;
        using (EnterExecutionScope(identity.UserName))
        {
            provider = _componentsProviderFactory?.GetProviderForPage(pageReference);
            components = GetComponents(page, pageReference, provider);
        }

        // Every component's datasource is prefetched in one call, so the per-component writes that
        // follow run on a warm cache.
        if (components != null && components.Count > 0)
        {
            var dataSources = new List<ComponentProviders.ComponentData>();
            // Flattening again here reaches every nested component, so nested datasources are
            // prefetched too. Sources without an id are skipped, and a blank store falls back to
            // the page store.
            FlattenComponentList(components, dataSources, provider);
            await Content.PersonReadPrefetch.PrefetchAsync(
                dataSources.Select(component => component.DataSourceItem)
                    .Where(source => source != null && source.Id != Guid.Empty)
                    .Select(source => new Content.Contracts.ContentPrefetchName(
                        source.Id,
                        string.IsNullOrWhiteSpace(source.StoreId) ? page.StoreId : source.StoreId,
                        NativeId: null,
                        source.Language)),
                ContractAgentReads.Stores);
        }

        // When narrowed, components becomes the requested component, its ancestors and its
        // descendants. A missing id, or a page with no provider, returns this error instead.
        if (!string.IsNullOrWhiteSpace(arguments.ComponentId))
        {
            components = FilterComponentFamily(arguments.ComponentId, components, provider);
            if (components == null)
            {
                return new ToolCallResult { Error = "Component not found on the exact requested page coordinate" };
            }
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("coordinateVersion", 1);

            writer.WriteStartObject("page");
            // The store string from the request is echoed in the coordinate, while id, locale and
            // version come from the row that was read.
            WriteCoordinate(writer, "coordinate", arguments.Store, page.Id, page.Locale, page.Version);
            writer.WriteString("type", page.TypeName);
            // When narrowed to a component, the page's fields are omitted and the page is not
            // recorded in the report. Its readOnlyReason is still written when it cannot be
            // changed.
            await WriteEditableTarget(
                writer, page, page, pageReference, identity,
                includeFields: string.IsNullOrWhiteSpace(arguments.ComponentId),
                report: report);
            var layoutCoordinate = await WriteLayoutExpectation(
                writer, provider, identity, arguments.LayoutLayer, arguments.Store);
            // The coordinate component_ops send back with the layout snapshot, still only when the request
            // was not narrowed to a component: the layout is not a component, so an agent filtering by one
            // must not be shown a basis it would then use.
            if (layoutCoordinate != null && string.IsNullOrWhiteSpace(arguments.ComponentId))
            {
                // The layout record pairs the layout coordinate with each listed component's id,
                // placeholder and datasource coordinate. Components without an id are left out.
                report.Layout = new AgentLayoutRead(
                    CoordinateOf(page),
                    arguments.LayoutLayer,
                    layoutCoordinate,
                    components
                        .Where(component => !string.IsNullOrWhiteSpace(component?.Id))
                        .Select(component => new AgentPlacementRead(
                            component.Id, component.Placeholder, ContentOf(component, page))));
            }
            writer.WriteEndObject();

            writer.WriteStartArray("components");
            // Counts components whose datasource cannot be changed; WriteComponent returns false
            // for each of them.
            var readOnly = 0;
            foreach (var component in components)
            {
                if (!await WriteComponent(
                        writer, component, page, pageReference, provider,
                        arguments.Store,
                        identity, report))
                {
                    readOnly++;
                }
            }
            writer.WriteEndArray();

            // componentsListed is the count actually written, so a narrowed read reports the size
            // of the family, not of the page.
            WriteCoverage(writer, components.Count, readOnly);
            writer.WriteEndObject();
            writer.Flush();
        }

        return new ToolCallResult
        {
            Json = System.Text.Encoding.UTF8.GetString(stream.ToArray())
        };
    }

    /// <summary>
    /// Writes the page's layout layer, the reason it cannot be changed where it cannot, and its
    /// placeholders. Returns the layout's snapshot coordinate, or null when the layout offers none.
    /// Nothing is written when the page has no component provider.
    /// </summary>
    private async Task<string> WriteLayoutExpectation(
        Utf8JsonWriter writer,
        ComponentProviders.IComponentsProvider provider,
        InitiatingIdentity identity,
        string layer,
        string store)
    {
        // With no provider, no layout object is written at all and no layout is recorded.
        if (provider == null)
        {
            return null;
        }

        string layoutCoordinate = null;
        bool unreadable = false;
        string refusal;

        if (provider is ComponentProviders.IEditableComponentLayoutProvider editable)
        {
            try
            {
                Task<ComponentProviders.EditableComponentLayout> pending;
                // The scope is disposed before the await, so impersonation covers only the
                // synchronous start of the call, not its continuation.
                using (EnterExecutionScope(identity.UserName))
                {
                    pending = editable.GetEditableComponentLayoutAsync(
                        AgentWriteBasis.IsShared(layer) ? Content.Layout.Model.LayoutKind.Shared : Content.Layout.Model.LayoutKind.Final);
                }
                var read = await pending;
                // A snapshot carrying a ReadOnlyReason yields no coordinate. Example: Revision
                // "r7" with a null reason returns "r7"; the same snapshot with a reason returns
                // null and writes that reason.
                layoutCoordinate = read?.Snapshot is { ReadOnlyReason: null } ? read.Snapshot.Revision : null;
                // Set even when a coordinate was obtained; it is only written when the coordinate
                // ends up blank.
                refusal = read?.Snapshot?.ReadOnlyReason ?? "The store does not offer this page's layout for changes.";
            }
            catch (Content.ContentWriteUnavailableException cause)
            {
                // Only this exception and the missing-provider case mark the layout unreadable,
                // which is what allows the unfenced fallback below.
                refusal = cause.Message;
                unreadable = true;
            }
            catch (Exception)
            {
                // Any other failure leaves unreadable false, so the layout stays read-only even in
                // a store that saves unfenced.
                refusal = "The layout of this page could not be read for editing.";
            }
        }
        else
        {
            refusal = "The component provider of this page has no paired layout read.";
            unreadable = true;
        }

        // A store that saves without a fence needs no paired layout read, so a layout that could not be
        // read still offers the unfenced save there.
        if (unreadable && UnfencedAgentSave.StoreSavesUnfenced(_extensions, store))
        {
            // A sentinel coordinate that stands in for a snapshot revision; it is returned and
            // recorded like any other layout coordinate.
            layoutCoordinate = "unfenced-save";
        }

        writer.WriteStartObject("layout");
        writer.WriteString("layoutLayer", layer);
        // Without a coordinate the layout cannot be changed, so the reason is written instead.
        if (string.IsNullOrWhiteSpace(layoutCoordinate))
        {
            WriteReadOnly(writer, refusal);
        }
        WriteLayoutPlaceholders(writer, provider);
        writer.WriteEndObject();

        // Blank and whitespace coordinates are both reported as null, matching the readOnlyReason
        // written above.
        return string.IsNullOrWhiteSpace(layoutCoordinate) ? null : layoutCoordinate;
    }

    // The placeholders are best-effort: when the provider fails while listing them, none are written.
    private void WriteLayoutPlaceholders(Utf8JsonWriter writer, ComponentProviders.IComponentsProvider provider)
    {
        List<(string Name, List<string> Accepts, string InComponent)> placeholders;
        try
        {
            // Null root lists become empty, and empty keys are dropped before their components are
            // requested.
            var placeholderKeys = (provider.GetRootPlaceholders()?.ToList() ?? [])
                .Where(key => !string.IsNullOrEmpty(key))
                .ToList();
            var flattened = new List<ComponentProviders.ComponentData>();
            // Every component under the root placeholders is flattened so that placeholders nested
            // inside components are found too.
            FlattenComponentList(placeholderKeys.SelectMany(key => provider.GetComponents(key) ?? new List<ComponentProviders.ComponentData>()).ToList(), flattened, provider);
            // Each slot gives a placeholder name and the component holding it, or null for a root
            // placeholder. Accepted types are looked up per name.
            placeholders = ComponentProviders.PagePlaceholderKeys.Of(provider, flattened)
                .Select(slot => (slot.Item1, AcceptedTypes(provider, slot.Item1), slot.Item2))
                .ToList();
        }
        catch (Exception)
        {
            // A failure anywhere above leaves out the placeholders property entirely rather than
            // writing a partial array.
            return;
        }

        writer.WriteStartArray("placeholders");
        foreach (var placeholder in placeholders)
        {
            writer.WriteStartObject();
            writer.WriteString("name", placeholder.Name);
            // The component that holds this placeholder, when it is not one of the page's root placeholders.
            if (placeholder.InComponent is not null)
            {
                writer.WriteString(InComponentField, placeholder.InComponent);
            }
            writer.WriteStartArray("allowedComponentTypes");
            foreach (var componentType in placeholder.Accepts)
            {
                writer.WriteStringValue(componentType);
            }
            writer.WriteEndArray();
            // Fixed guidance text written on every placeholder, telling the agent that types may
            // repeat and there is no count limit.
            writer.WriteString("takes", "any number of components, each of one of allowedComponentTypes; the same type can be used again");
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>Names of the types the component insert contract may place at <paramref name="key"/>, in
    /// the order the contract offers them.</summary>
    private static List<string> AcceptedTypes(ComponentProviders.IComponentsProvider provider, string key)
        => (provider.GetInsertOptions(new ComponentProviders.GetInsertOptionsRequest(key, ComponentProviders.LayoutMode.Final)) ?? new List<ComponentProviders.ComponentType>())
            .Where(option => !string.IsNullOrEmpty(option.Name))
            .Select(option => option.Name)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Rejects an empty GUID or a blank store or language before any store read. The version is
    /// passed through unchecked here.
    /// </summary>
    private static AgentItemRow ReadExact(string store, Guid itemId, string language, int version)
    {
        if (itemId == Guid.Empty || string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        return ContractAgentReads.ExactItem(store, itemId, language, version);
    }

    private List<ComponentProviders.ComponentData> GetComponents(
        AgentItemRow page,
        ComponentProviders.ContentItemReference pageReference,
        ComponentProviders.IComponentsProvider provider)
    {
        if (provider == null)
        {
            return new List<ComponentProviders.ComponentData>();
        }

        // Root placeholder components are listed first, and then flattening appends each
        // component's nested children depth-first.
        var components = (provider.GetRootPlaceholders() ?? new List<string>())
            .SelectMany(provider.GetComponents)
            .ToList();
        var flatList = new List<ComponentProviders.ComponentData>();
        FlattenComponentList(components, flatList, provider);
        // Adds any ancestor of a root component that the provider reports but the flat list lacks.
        foreach (var component in components)
        {
            EnsureParents(component, flatList, provider);
        }
        return flatList;
    }

    /// <summary>
    /// The component <paramref name="requestedId"/>, the components inside it, and every one of its own
    /// ancestors - everything a component edit that names it can come to reach. An id the layout does not
    /// carry yields null; <see cref="ComponentIdsEqual"/> answers for GUIDs however they are spelled.
    /// </summary>
    private List<ComponentProviders.ComponentData> FilterComponentFamily(
        string requestedId,
        List<ComponentProviders.ComponentData> all,
        ComponentProviders.IComponentsProvider provider)
    {
        if (provider == null)
        {
            return null;
        }

        // The first match by identity wins. A braced or upper-case spelling of a GUID id still
        // finds its component.
        var component = all.FirstOrDefault(component => ComponentIdsEqual(component.Id, requestedId));
        if (component == null)
        {
            return null;
        }

        // The order is the component, then its ancestors nearest first, then its descendants in
        // page order. Example: C inside B inside A, with child D, gives [C, B, A, D].
        var family = new List<ComponentProviders.ComponentData> { component };
        EnsureParents(component, family, provider);

        var descendants = new List<ComponentProviders.ComponentData>();
        FlattenComponentList(new List<ComponentProviders.ComponentData> { component }, descendants, provider);
        // The component itself comes first in the flattened list, so it is skipped here, and
        // duplicates already in the family are not added twice.
        foreach (var descendant in descendants.Where(value => !ComponentIdsEqual(value.Id, requestedId)))
        {
            if (!family.Any(value => ComponentIdsEqual(value.Id, descendant.Id)))
            {
                family.Add(descendant);
            }
        }
        return family;
    }

    /// <summary>
    /// Writes one component and returns whether its datasource can be changed, so the caller can count
    /// the read-only ones.
    /// </summary>
    private async Task<bool> WriteComponent(
        Utf8JsonWriter writer,
        ComponentProviders.ComponentData component,
        AgentItemRow page,
        ComponentProviders.ContentItemReference pageReference,
        ComponentProviders.IComponentsProvider provider,
        string store,
        InitiatingIdentity identity,
        PageReadReport report)
    {
        AgentItemRow datasource;
        // The whole component header is written under impersonation, including the datasource read
        // and its access check.
        using (EnterExecutionScope(identity.UserName))
        {
            writer.WriteStartObject();
            // The exact opaque id the layout itself carries: repeated components of one definition are
            // disambiguated by it alone.
            writer.WriteString("componentId", component.Id);
            writer.WriteString("type", component.Type);
            writer.WriteString("placeholder", component.Placeholder);
            WriteCoordinate(writer, "pageCoordinate", store, page.Id, page.Locale, page.Version);
            // Where this component's own children sit, when its type declares some. Carried so
            // component_ops can move a component into this one by the placeholder alone.
            IEnumerable<string> placeholders = provider?.GetPlaceholders(component.Id) ?? Enumerable.Empty<string>();
            if (placeholders.Any())
            {
                writer.WriteStartArray("placeholders");
                foreach (var placeholder in placeholders)
                {
                    writer.WriteStringValue(placeholder);
                }
                writer.WriteEndArray();
            }

            // The provider's own datasource reference, or else the rendering's datasource GUID resolved to
            // a version in the page's language.
            var dataSourceReference = ResolveDatasourceReference(component, page, store);
            // The reason tells a component with no datasource text apart from one whose datasource
            // could not be resolved to an exact reference.
            if (dataSourceReference == null || dataSourceReference.Id == Guid.Empty)
            {
                WriteReadOnly(writer,
                    string.IsNullOrWhiteSpace(component.RenderingDefinition?.Datasource)
                        ? "This component has no datasource item."
                        : "The component provider did not supply an unambiguous exact datasource coordinate.");
                // Each read-only exit writes an empty fields array and closes the component
                // object, keeping every component entry in the same shape.
                writer.WriteStartArray("fields");
                writer.WriteEndArray();
                writer.WriteEndObject();
                return false;
            }

            // A provider reference can carry an id without a locale or with a negative version;
            // neither is an exact coordinate.
            if (string.IsNullOrWhiteSpace(dataSourceReference.Language) || dataSourceReference.Version < 0)
            {
                WriteReadOnly(writer, "The component provider did not supply an exact datasource locale and version.");
                writer.WriteStartArray("fields");
                writer.WriteEndArray();
                writer.WriteEndObject();
                return false;
            }

            // The datasource must resolve in the page's own store; a reference into any other
            // store is refused.
            datasource = ReadDatasourceInPageStore(dataSourceReference, store);
            if (datasource == null)
            {
                WriteReadOnly(writer, "The datasource reference does not resolve authoritatively to this page's content store and exact coordinate.");
                writer.WriteStartArray("fields");
                writer.WriteEndArray();
                writer.WriteEndObject();
                return false;
            }

            if (!CanRead(datasource, identity))
            {
                WriteReadOnly(writer, "Access denied for the component datasource.");
                writer.WriteStartArray("fields");
                writer.WriteEndArray();
                writer.WriteEndObject();
                return false;
            }

            WriteCoordinate(writer, "coordinate", store, datasource.Id, datasource.Locale, datasource.Version);
        }

        // Fields are written outside this scope, and WriteEditableTarget enters its own scopes. A
        // readable datasource without a paired editable snapshot also returns false.
        var editable = await WriteEditableTarget(
            writer, datasource, page, pageReference, identity, true, report);
        writer.WriteEndObject();

        return editable;
    }

    /// <summary>
    /// The provider's reference wins as it is, even when incomplete, and the caller checks it.
    /// Otherwise the rendering's datasource text must parse to a non-empty GUID and is resolved in
    /// the page's language.
    /// </summary>
    private ComponentProviders.ContentItemReference ResolveDatasourceReference(
        ComponentProviders.ComponentData component,
        AgentItemRow page,
        string store)
    {
        if (component.DataSourceItem != null)
        {
            return component.DataSourceItem;
        }

        var datasource = component.RenderingDefinition?.Datasource;
        if (string.IsNullOrWhiteSpace(datasource) || !Guid.TryParse(datasource.Trim(), out var datasourceId) || datasourceId == Guid.Empty)
        {
            return null;
        }

        // Versions are looked up in the requested store, but the reference records the page row's
        // store.
        var versions = ContractAgentReads.VersionNumbersOf(store, datasourceId, page.Locale);
        var selectedVersion = SelectDatasourceVersion(page.Version, versions);
        if (!selectedVersion.HasValue)
        {
            return null;
        }

        return new ComponentProviders.ContentItemReference
        {
            Id = datasourceId,
            StoreId = page.StoreId,
            Language = page.Locale,
            Version = selectedVersion.Value
        };
    }

    private static AgentItemRow ReadDatasourceInPageStore(
        ComponentProviders.ContentItemReference reference,
        string pageStore)
    {
        // Without an explicit store id, the store is found from the reference's database name.
        // Either way it must equal the page store exactly.
        if (reference == null || reference.Id == Guid.Empty)
        {
            return null;
        }

        var referenceStore = !string.IsNullOrWhiteSpace(reference.StoreId)
            ? reference.StoreId
            : ContractAgentReads.StoreIdNamed(reference.DatabaseName);
        if (string.IsNullOrWhiteSpace(referenceStore) || !string.Equals(referenceStore, pageStore, StringComparison.Ordinal))
        {
            return null;
        }

        return ContractAgentReads.ExactItem(pageStore, reference.Id, reference.Language, reference.Version);
    }

    /// <summary>
    /// Picks the page's own version when the datasource has it, or else the only version there is.
    /// Example: page 3 with [1,2,3] gives 3; page 4 with [2,2,-1] gives 2; page 4 with [1,2] gives
    /// null.
    /// </summary>
    internal static int? SelectDatasourceVersion(int pageVersion, IReadOnlyList<int> versions)
    {
        // Negative versions are discarded and duplicates collapsed before the single-version test,
        // and a null list behaves as empty.
        var distinct = (versions ?? [])
            .Where(version => version >= 0)
            .Distinct()
            .ToArray();
        if (distinct.Contains(pageVersion))
        {
            return pageVersion;
        }

        return distinct.Length == 1 ? distinct[0] : null;
    }

    /// <summary>
    /// Writes a target's readOnlyReason and fields and returns whether it is writable. A writable
    /// target whose fields were listed is added to the report with its revision.
    /// </summary>
    private async Task<bool> WriteEditableTarget(
        Utf8JsonWriter writer,
        AgentItemRow item,
        AgentItemRow page,
        ComponentProviders.ContentItemReference pageReference,
        InitiatingIdentity identity,
        bool includeFields,
        PageReadReport report)
    {
        Content.Editor.EditorItemModel model = null;
        string refusal = null;
        // Overlays, and the editing view they need, apply only when fields are listed and the
        // item's store does not save unfenced.
        var overlays = includeFields && !UnfencedAgentSave.StoreSavesUnfenced(_extensions, item.StoreId);

        var (view, downgraded) = overlays
            ? await OpenEditingView(item, identity)
            : (null, false);

        // Only an editable model builder can give a paired read. Any other builder, or null,
        // leaves the model null with this refusal.
        if (_editorItemModelBuilder is IEditableEditorItemModelBuilder)
        {
            try
            {
                Task<Content.Editor.EditorItemModel> pending;
                using (EnterExecutionScope(identity.UserName))
                {
                    // The build is started under impersonation and awaited after the scope is
                    // disposed, as with the layout read.
                    pending = AgentPairedRead.BuildAsync(
                        _editorItemModelBuilder, view,
                        item.StoreId, item.Id, item.Locale, item.Version);
                }
                model = await pending;
                // A model whose store, id, language or version does not match the requested target
                // is discarded, so it cannot be shown in place of that target.
                if (!HasExactEditableProvenance(model, item.StoreId, item.Id, item.Locale, item.Version))
                {
                    model = null;
                    refusal = "The provider did not return a paired editable snapshot for the exact target coordinate.";
                }
            }
            catch (Exception)
            {
                refusal = "The provider could not supply a paired editable read for this exact coordinate.";
            }
        }
        else
        {
            refusal = "This content source does not support paired editable reads.";
        }

        // Runs whether or not a model was built, and before the overlay and the writability test
        // below.
        UnfencedAgentSave.MarkEditable(model, item.StoreId, _extensions);
        if (overlays && model is not null)
        {
            OverlayCanonicalValues(model, item, identity, (view, downgraded));
        }

        // Writable means a revision is present and the model carries no reason of its own. A model
        // with a null revision is shown read-only.
        var writable = model?.Revision != null && model.ReadOnlyReason == null;
        if (!writable)
        {
            // The model's own reason comes first, then the refusal collected above, then a generic
            // text.
            WriteReadOnly(writer, model?.ReadOnlyReason ?? refusal ?? "The store does not offer this item for editing.");
        }

        var listedFields = new List<Content.Editor.EditorFieldModel>();
        writer.WriteStartArray("fields");
        if (includeFields)
        {
            using (EnterExecutionScope(identity.UserName))
            {
                // Without a type key on both the page and the item, the schema list is empty.
                var schemaFields = string.IsNullOrEmpty(page.TypeKey) || string.IsNullOrEmpty(item.TypeKey)
                    ? new List<ComponentProviders.SchemaProviders.SchemaField>()
                    : _schemaFactory.GetSchemaFields(
                        pageReference,
                        page.TypeKey,
                        item.TypeKey,
                        _schemaFactory.GetSchemaItemForType(page.StoreId, item.TypeKey));
                // With an empty schema list, the filter admits no field unless the page type falls
                // outside the schema factory's answers.
                var listed = ListedFieldFilter(schemaFields, pageReference, page.TypeKey);
                if (model?.Fields is { } fields)
                {
                    // The fields of a target that cannot be changed are shown as not writable.
                    bool answers = writable;
                    // Component-tree storage fields are hidden, and on a read-only target each
                    // listed field is marked unwritable on the model itself before it is written.
                    foreach (var field in fields.Where(field =>
                        listed(field.Name) && !IsComponentTreeStorageField(field.TypeKey)))
                    {
                        if (!answers)
                        {
                            field.CanWrite = false;
                        }
                        _payloadWriter.WriteField(writer, field);
                        listedFields.Add(field);
                    }
                }
                else
                {
                    // Without model fields, the store's own values are shown, never writable, with
                    // the raw and displayed value identical. The lazy read runs here, inside the
                    // scope.
                    foreach (var value in FallbackFields(item).Where(field =>
                        listed(field.Name) && !IsComponentTreeStorageField(field.TypeName)))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("name", value.Name);
                        writer.WriteString("rawValue", value.Value);
                        writer.WriteBoolean("canWrite", false);
                        writer.WriteString("value", value.Value);
                        writer.WriteEndObject();
                    }
                }
            }
        }
        writer.WriteEndArray();

        if (writable && includeFields)
        {
            // Only the fields actually shown are recorded as the write basis.
            report.Items.Add(new AgentItemRead(
                CoordinateOf(item), model.Revision, AgentWriteBasis.Shown(listedFields), item.Name, item.ParentId));
        }

        return writable;
    }

    private Func<string, bool> ListedFieldFilter(
        List<ComponentProviders.SchemaProviders.SchemaField> schemaFields,
        ComponentProviders.ContentItemReference pageReference,
        string pageTypeKey)
    {
        // When the schema factory does not answer for the page type, every named field except
        // system fields is listed.
        if (!string.IsNullOrEmpty(pageTypeKey)
            && !_schemaFactory.AnswersFor(pageReference, pageTypeKey))
        {
            return name => !string.IsNullOrEmpty(name) && !GetItemsResponsePolicy.IsSystemField(name);
        }

        // Otherwise a field is listed only if its exact name appears in the schema.
        return name => schemaFields.Any(schema => schema.Name == name);
    }

    internal static bool IsComponentTreeStorageField(string typeKey)
    {
        // Content-part and embedded-item stores are internal component trees, not user-authored fields.
        return string.Equals(typeKey, "Content Parts", StringComparison.OrdinalIgnoreCase)
               || string.Equals(typeKey, "Embedded Items", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Own values only, in the order the store enumerates them.
    /// </summary>
    private static readonly Content.Contracts.ContentFieldListing FallbackListing = new(
        Content.Contracts.ContentFieldInheritance.OwnValuesOnly,
        Content.Contracts.ContentFieldOrder.AsStoreEnumerates,
        true);

    /// <summary>
    /// An iterator: nothing is read until the caller enumerates it, so the store reads run inside
    /// the caller's execution scope.
    /// </summary>
    private static IEnumerable<FallbackField> FallbackFields(AgentItemRow item)
    {
        var values = ContractAgentReads.FieldsOf(
            item.StoreId, item.Id, item.Locale, item.Version, FallbackListing);
        if (values is null)
        {
            yield break;
        }

        IReadOnlyDictionary<Guid, string> typeNames = null;
        // Field type keys come from the item's type definition, by field id. A value with no id or
        // no match keeps a null type key and is therefore not treated as component-tree storage.
        var type = string.IsNullOrEmpty(item.TypeKey)
            ? null
            : ContractAgentReads.TypeByKey(item.StoreId, item.TypeKey);
        if (type is not null)
        {
            var map = new Dictionary<Guid, string>();
            foreach (var field in type.Fields)
            {
                if (field is not null && field.FieldId != Guid.Empty)
                {
                    map[field.FieldId] = field.TypeKey;
                }
            }
            typeNames = map;
        }

        foreach (var value in values)
        {
            if (value is null)
            {
                continue;
            }

            string typeKey = null;
            if (value.FieldId.HasValue && typeNames is not null && typeNames.TryGetValue(value.FieldId.Value, out var key))
            {
                typeKey = key;
            }

            yield return new FallbackField
            {
                Name = value.Name,
                TypeName = typeKey,
                Value = value.CanonicalValue ?? value.NativeValue
            };
        }
    }

    /// <summary>
    /// The initiating user's paired editing view of this exact coordinate. A view that fails to open is
    /// reported as downgraded instead of thrown.
    /// </summary>
    private async Task<(AgentEditingView View, bool Downgraded)> OpenEditingView(
        AgentItemRow item,
        InitiatingIdentity identity)
    {
        Task<AgentEditingView> pending;
        // Opened under impersonation but awaited outside it; a failure of the awaited task reports
        // a downgraded view instead of throwing.
        using (EnterExecutionScope(identity.UserName))
        {
            pending = ContractAgentReads.EditingViewOf(
                item.StoreId, item.Id, item.Locale, item.Version,
                Content.Contracts.EditingViewOptions.ForDisplay);
        }

        try
        {
            return (await pending, false);
        }
        catch (Exception)
        {
            return (null, true);
        }
    }

    /// <summary>
    /// Overlays the values the store itself reports onto the editor model the paired read built.
    /// </summary>
    /// <remarks>
    /// Nothing is overlaid when the editing view could not be opened. The platform-owned fields come from
    /// the view; a store that saves on the contract's own terms answers every field from it. Without a
    /// view and without a revision, the browsed field values are overlaid instead.
    /// </remarks>
    private void OverlayCanonicalValues(
        Content.Editor.EditorItemModel model,
        AgentItemRow item,
        InitiatingIdentity identity,
        (AgentEditingView View, bool Downgraded) opened)
    {
        var (view, downgraded) = opened;

        // A view that failed to open leaves the model exactly as the paired read built it.
        if (downgraded)
        {
            return;
        }

        if (view?.View is not null)
        {
            // The system-field save extension for the item's store is looked up each time; with no
            // extensions object, null is passed.
            ContractEditableOverlay.OverlaySystemFields(model, view.View, _extensions?.Of<Ixrovik.Extensions.SystemFields.ISystemFieldSaveExtension>(item.StoreId));
        }

        // A store that saves on the contract's own terms has every field answered from the view,
        // and no browsed values are read.
        if (view?.View is not null && view.SavesOnContract)
        {
            ContractEditableOverlay.Overlay(model, view.View, Array.Empty<Content.ContentFieldKind>());
            AgentCanonicalSpelling.StateOn(model);
            return;
        }

        // The browsed values are read only when there is no view at all and the model has no
        // revision, which means a read-only model.
        if (view?.View is null && model.Revision is null)
        {
            IReadOnlyList<Content.Contracts.FieldValue> values;
            using (EnterExecutionScope(identity.UserName))
            {
                values = ContractAgentReads.FieldsOf(
                    item.StoreId, item.Id, item.Locale, item.Version,
                    Content.Contracts.ContentFieldListing.Default);
            }
            AgentCanonicalSpelling.OverlayBrowsed(model, values);
        }
    }

    internal static bool HasExactEditableProvenance(
        Content.Editor.EditorItemModel model,
        string storeId,
        Guid itemId,
        string locale,
        int version)
    {
        // Every coordinate part must match ordinally, with the store non-blank. The revision must
        // be null, or non-blank with no ReadOnlyReason. Example: revision "r1" with a reason
        // fails, while a null revision passes but is later shown read-only.
        return model != null
               && Guid.TryParse(model.Id, out var modelId)
               && modelId == itemId
               && !string.IsNullOrWhiteSpace(storeId)
               && string.Equals(model.Database, storeId, StringComparison.Ordinal)
               && string.Equals(model.Language, locale, StringComparison.Ordinal)
               && model.Version == version
               && (model.Revision == null
                   || (!string.IsNullOrWhiteSpace(model.Revision) && model.ReadOnlyReason == null));
    }

    /// <summary>True when two component references name the same component regardless of how the GUIDs
    /// are spelled (hyphens, braces, case).</summary>
    internal static bool ComponentIdsEqual(string left, string right)
    {
        // Both sides must parse for the GUID comparison; otherwise the strings are compared
        // ordinally. "{AB…}" equals "ab…", but "x" and "X" differ.
        return Guid.TryParse(left, out var leftId) && Guid.TryParse(right, out var rightId)
            ? leftId == rightId
            : string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null row is never readable, and the gate is asked with the full sibling reader list.
    /// </summary>
    private static bool CanRead(AgentItemRow item, InitiatingIdentity identity)
        => item != null && AgentToolReadGate.MayReadAll(item, identity.Readers);

    /// <summary>
    /// Resolves a reader name to the identity the page read runs for, refreshed from the user directory
    /// where there is one, so access is checked against that person rather than against the platform
    /// account the assistant itself runs under.
    /// </summary>
    private static async Task<InitiatingIdentity> ResolveInitiatingIdentity(
        string reader,
        IReadOnlyList<string> readers,
        AgentFunctionCallContext context)
    {
        // Names are trimmed, and a blank name yields no identity, which the caller turns into
        // access denied.
        var userName = reader?.Trim();
        if (string.IsNullOrWhiteSpace(userName))
        {
            return null;
        }

        // The session's subject is reused only when the session user is this same reader, matched
        // case-insensitively.
        var subjectId = string.Equals(context?.Session?.User?.Name, userName, StringComparison.OrdinalIgnoreCase)
            ? context.Session.User.SubjectId
            : null;
        var directory = Users.AmbientUserDirectory.Current;
        if (directory != null)
        {
            try
            {
                var entry = await directory.FindByNameAsync(userName);
                // A directory entry must exist, be enabled and carry the same name. Any lookup
                // failure also yields no identity, and the entry's subject replaces the session's.
                if (entry is null || entry.IsDisabled || !string.Equals(entry.UserName, userName, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                subjectId = entry.SubjectId;
            }
            catch (Exception)
            {
                return null;
            }
        }
        else if (string.IsNullOrWhiteSpace(subjectId))
        {
            // Without a directory, the name stands as the subject.
            subjectId = userName;
        }

        return new InitiatingIdentity(
            userName,
            new Content.ActingSubject(Content.ActingSubjectKind.Person, subjectId, userName),
            readers);
    }

    /// <summary>
    /// The reader a page read runs for: its name, its acting subject and every sibling reader that access
    /// is checked against.
    /// </summary>
    private sealed class InitiatingIdentity
    {
        public InitiatingIdentity(string userName, Content.ActingSubject subject, IReadOnlyList<string> readers)
        {
            UserName = userName;
            Subject = subject;
            Readers = readers;
        }

        public string UserName { get; }
        public Content.ActingSubject Subject { get; }
        public IReadOnlyList<string> Readers { get; }
    }

    /// <summary>
    /// Virtual, so a subclass can replace how each read is run under the reader's account. Every
    /// store and provider call in this class goes through it.
    /// </summary>
    protected virtual IDisposable EnterExecutionScope(string userName)
    {
        return ContentSubjects.ImpersonateAccount(userName);
    }

    private static void WriteCoordinate(
        Utf8JsonWriter writer,
        string propertyName,
        string store,
        Guid itemId,
        string language,
        int version)
    {
        writer.WriteStartObject(propertyName);
        writer.WriteString("store", store);
        // The item id is written as a GUID string, and the version as a number.
        writer.WriteString("itemId", itemId);
        writer.WriteString("language", language);
        writer.WriteNumber("version", version);
        writer.WriteEndObject();
    }

    private static void WriteReadOnly(Utf8JsonWriter writer, string reason)
    {
        // A blank reason is replaced by a generic one, so readOnlyReason is never empty.
        writer.WriteString("readOnlyReason", string.IsNullOrWhiteSpace(reason) ? "Editing is unavailable for this target." : reason);
    }

    /// <summary>
    /// Writes the page's own account of what a change to it would reach. Written even when there is
    /// nothing to change, so the agent never has to infer coverage from the absence of components.
    /// </summary>
    private static void WriteCoverage(Utf8JsonWriter writer, int listed, int readOnly)
    {
        writer.WriteStartObject("coverage");
        writer.WriteNumber("componentsListed", listed);
        writer.WriteNumber("componentsReadOnly", readOnly);
        writer.WriteString("notListed", CoverageNotListed);
        writer.WriteEndObject();
    }

    /// <summary>Every component reached below <paramref name="components"/>, each once and in page order.</summary>
    private void FlattenComponentList(
        List<ComponentProviders.ComponentData> components,
        List<ComponentProviders.ComponentData> flatList,
        ComponentProviders.IComponentsProvider provider)
    {
        FlattenComponentList(components, flatList, provider, new HashSet<string>());
    }

    /// <summary><paramref name="visited"/> holds the identity keys already listed, so a component reached
    /// twice is listed once and a cycle ends.</summary>
    private void FlattenComponentList(
        List<ComponentProviders.ComponentData> components,
        List<ComponentProviders.ComponentData> flatList,
        ComponentProviders.IComponentsProvider provider,
        HashSet<string> visited)
    {
        foreach (var component in components)
        {
            // Identities are compared by normalized key, so two spellings of one GUID count as the
            // same component.
            if (!visited.Add(ComponentIdentityKey(component.Id)))
            {
                continue;
            }

            // Pre-order traversal: a component is listed before the components in its own
            // placeholders. Example: A holding B holding C gives [A, B, C].
            flatList.Add(component);
            foreach (var placeholder in provider.GetPlaceholders(component.Id))
            {
                var nested = provider.GetComponents(placeholder);
                FlattenComponentList(nested, flatList, provider, visited);
            }
        }
    }

    private void EnsureParents(
        ComponentProviders.ComponentData component,
        List<ComponentProviders.ComponentData> components,
        ComponentProviders.IComponentsProvider provider)
    {
        // The starting component is marked visited first, so a parent chain that loops back to it
        // stops there.
        var visitedIds = new HashSet<string>();
        visitedIds.Add(ComponentIdentityKey(component.Id));
        var parent = provider.GetParentComponent(component.Id);
        // The walk ends at the root or at the first repeated ancestor. Ancestors already present
        // are skipped, but the walk continues past them.
        while (parent != null && visitedIds.Add(ComponentIdentityKey(parent.Id)))
        {
            if (components.All(value => !ComponentIdsEqual(value.Id, parent.Id)))
            {
                components.Add(parent);
            }
            parent = provider.GetParentComponent(parent.Id);
        }
    }

    private static string ComponentIdentityKey(string value)
    {
        // The prefixes keep GUID ids and opaque ids apart. Any spelling of one GUID gives the same
        // "guid:" key, and an opaque id is keyed by its exact text.
        return Guid.TryParse(value, out var id) ? $"guid:{id:D}" : $"opaque:{value}";
    }

    private sealed class FallbackField
    {
        public string Name;
        public string TypeName;
        public string Value;
    }

    /// <summary>What a page read showed, committed to the ledger only after every current sibling reader
    /// got the same answer.</summary>
    private sealed class PageReadReport
    {
        /// <summary>
        /// Filled by WriteEditableTarget with each writable target whose fields were listed.
        /// </summary>
        public List<AgentItemRead> Items { get; } = new();

        /// <summary>
        /// Set only for a layout with a coordinate when the read was not narrowed to a component.
        /// </summary>
        public AgentLayoutRead Layout { get; set; }

        public void CommitTo(AgentLedgerConversation ledger)
        {
            // With no current ledger, nothing is recorded and the read still returns its answer.
            if (ledger is null)
            {
                return;
            }

            // Items are recorded before the layout, in the order they were written.
            foreach (var item in Items)
            {
                ledger.RecordItemRead(item);
            }

            if (Layout is not null)
            {
                ledger.RecordLayoutRead(Layout);
            }
        }
    }
}
