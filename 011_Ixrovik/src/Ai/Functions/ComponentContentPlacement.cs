/*
 * Keeps the texts and request checks that steer an AI agent when it adds components to pages, for
 * stores where add-component makes each component's content item itself. ComponentContentPlacement
 * holds the instruction and refusal texts. On such stores it removes or refuses datasource fields
 * in request JSON, and it lists a page's offered component types with their editable fields.
 * ComponentDatasourceIntentArgumentsContract parses the all-or-none datasource-creation intent
 * from a request and checks it against prepared metadata. It then attaches a create participant to
 * an AddComponentOperation. The usual path is TryParse, then TryApplyPreparedToOperation, which
 * calls TryApplyToOperation, which calls TryCreateParticipant; the only shared state is the
 * read-only field-name arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders;

namespace Ixrovik.Ai.Functions
{
    public static class ComponentContentPlacement
    {
        /// <summary>
        /// Request fields that count as a datasource preparation: the preparation intent fields
        /// except "layoutLayer", every datasource intent field, and "parentComponentId", with
        /// ordinal duplicates dropped. The same list both detects a preparation and strips one, so
        /// "layoutLayer" stays in a stripped request.
        /// </summary>
        private static readonly string[] PreparationFields = ComponentDatasourcePreparationArgumentsContract.IntentFields
            .Where(name => name != "layoutLayer")
            .Concat(ComponentDatasourceIntentArgumentsContract.FieldNames)
            .Concat(new[] { "parentComponentId" })
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        /// <summary>
        /// A static readonly string rather than a const, built from the fixed texts below and
        /// ending with the WithoutDatasource instruction.
        /// </summary>
        public static readonly string PartialPreparationNotMade = "No datasource was prepared: a preparation "
            + "needs the complete exact selected parent, child GUID/name, type, placeholder and layout layer, "
            + "and this request named only part of it. No datasource is needed to add a component: "
            + WithoutDatasource;
        public const string MadeByAdd = "add-component makes each new component's content item itself, of the "
            + "component's type and named after it: pass no datasource fields.";
        public const string NeverMadeOtherwise = "Do not create, copy or link component content items yourself "
            + "(create-item, copy-item, or writing the page's reference fields): the add does it.";
        public const string NotAComposingPage = "This item holds no components: no component provider answers for "
            + "its type. To build a page from components, create the page with a type get-insertoptions"
            + " offers for its parent that holds components (for an item you created with the wrong type, "
            + "delete it first).";
        public const string PageRecipe = "To build a page from components: create the new page, of the type the "
            + "user asks for, with create-item below a parent whose get-insertoptions list that type "
            + "(the item the chat is on is where you start, not the page new content goes on unless the user "
            + "asks to change that very item; a type that holds no components cannot take them), read it with "
            + "get-page-content (page.layout names its placeholders and the component types each accepts; "
            + "a placeholder takes as many components of those types as the page needs, the same type more "
            + "than once), then add the components with add-component one call at a time, in the order they "
            + "should appear, and set each component's fields as below.";
        /// <summary>
        /// A phrase fragment that starts in lower case, for placing inside a longer description of
        /// what a placeholder accepts.
        /// </summary>
        public const string PlaceholderTakes = "any number of components, each of one of allowedComponentTypes; "
            + "the same type can be used again";
        public const string OneComponentPerSection = "A page built from a source takes one component for each of "
            + "its sections: add the next component for the next section instead of writing two sections' text "
            + "into one component.";
        public const string ThenSetFields = "add-component answers the new component (addedComponentId) with its "
            + "content coordinate and fields, and the page's page.layout, as get-page-content reads "
            + "them; set its fields with edit-fields on that coordinate, naming the page and the componentId.";
        public const string ReadAfterAdd = "Read the page with get-page-content for the new component's content coordinate and fields.";
        public const string WithoutDatasource = "To add a component, omit every datasource field (props included)"
            + " and set the new component's fields after the add with edit-fields.";
        /// <summary>
        /// Joins the two add-component facts with a single space between them.
        /// </summary>
        public const string Statement = MadeByAdd + " " + ThenSetFields;

        public const string NotMadeByItemTools = "On this store a page's component content is not made with "
            + "create-item or copy-item: add the component to the page with add-component, which "
            + "makes its content item.";
        public const string PreparationNotUsed = "This store makes each component's content item itself when "
            + "add-component places the component, so no datasource is prepared here and the datasource fields of "
            + "this request were not used. Add as many components as the page needs: " + WithoutDatasource;

        public const string FinishLine = "If the user's task still has a part that is not done (for example a "
            + "section of the source without its own filled component), do that part next; answer the user only "
            + "when everything asked is done.";

        /// <summary>
        /// Builds the five-step source recipe. When readWebPage is null or blank, both
        /// parenthetical hints that name it are left out. For example, "read-page" yields "(1) read
        /// it first (read-page for a web address)" and "(read-page answers them as its outline)".
        /// </summary>
        public static string FromSource(string readWebPage)
        {
            return "To build a page from a source (a web page, a document): (1) read it first"
                + (string.IsNullOrWhiteSpace(readWebPage) ? string.Empty : " (" + readWebPage + " for a web address)")
                + "; (2) list its sections: every heading of its main content starts one"
                + (string.IsNullOrWhiteSpace(readWebPage) ? string.Empty
                    : " (" + readWebPage + " answers them as its outline)")
                + " - navigation, cookie notices and footers aside; (3) build the page as above with one "
                + "component for each listed section, in the source's order and of a type that fits it, never "
                + "merging two sections into one component; (4) fill each component's fields with its own "
                + "section's text only; (5) check that every listed section has its filled component, then "
                + "report what the page holds.";
        }

        /// <summary>
        /// A blank or null reason becomes the default sentence. Any other reason is trimmed and
        /// then followed by the fixed note about adding without a datasource.
        /// </summary>
        public static string NoDatasourcePreparation(string reason)
        {
            return (string.IsNullOrWhiteSpace(reason) ? "No datasource is prepared on this page." : reason.Trim())
                + " No datasource is needed to add a component: " + WithoutDatasource;
        }

        /// <summary>
        /// Returns error unchanged unless every condition holds: a type key is given, the parent
        /// GUID is non-empty, the store's add makes content, the insert options can be read and are
        /// non-null, and no option has the type key (ordinal, null entries skipped). Only then is
        /// NotMadeByItemTools appended, so the hint appears just when an item tool targets a type
        /// the parent does not offer.
        /// </summary>
        public static string WithItemToolsHint(string error, IContentStores stores, string storeId, Guid parentId,
            string language, int version, string typeKey)
        {
            if (string.IsNullOrWhiteSpace(typeKey) || parentId == Guid.Empty || !AddMakesContent(stores, storeId))
            {
                return error;
            }
            IReadOnlyList<ContentBrowseInsertOption> options;
            try
            {
                // Any exception from reading the insert options is swallowed, and the caller's
                // error passes through without the hint.
                options = ContractAgentReads.InsertOptionsOf(storeId, parentId, language, version);
            }
            catch (Exception)
            {
                return error;
            }
            if (options == null || options.Any(option => string.Equals(option?.TypeKey, typeKey, StringComparison.Ordinal)))
            {
                return error;
            }
            return error + " " + NotMadeByItemTools;
        }

        /// <summary>
        /// Returns true only when the store reports the CompositionAddMakesContent operation. A
        /// null store set, a blank id, null capabilities or any exception all give false, because
        /// "== true" turns a null result into false.
        /// </summary>
        public static bool AddMakesContent(IContentStores stores, string storeId)
        {
            if (stores == null || string.IsNullOrWhiteSpace(storeId))
            {
                return false;
            }
            try
            {
                return stores.CapabilitiesOf(storeId)?.Supports(ContentOperation.CompositionAddMakesContent) == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Strips the preparation fields only for a content-making store, and sets fact so the
        /// caller can tell the agent why. In every other case the input comes back as given and
        /// fact stays null. That covers unparseable or null JSON, a request with no preparation
        /// field, and a store that does not make content.
        /// </summary>
        public static string WithoutPreparationOnContentMakingStore(string json, IContentStores stores, out string fact)
        {
            fact = null;
            JObject value;
            try
            {
                value = JObject.Parse(json ?? string.Empty);
            }
            catch (Exception)
            {
                return json;
            }
            // pageStore is read only when it is a JSON string. Any other token type leaves it
            // null, and AddMakesContent then returns false.
            string pageStore = value["pageStore"]?.Type == JTokenType.String ? value.Value<string>("pageStore") : null;
            // A preparation field counts as present even when its value is JSON null, because only
            // the property's existence is tested.
            if (!PreparationFields.Any(name => value.Property(name) != null) || !AddMakesContent(stores, pageStore))
            {
                return json;
            }
            fact = PreparationNotUsed;
            // The result is re-serialized compact JSON, so formatting and whitespace differ from
            // the input even where nothing else changed.
            return WithoutPreparationFields(value);
        }

        /// <summary>
        /// Unlike the method above, this returns null rather than the input when the text does not
        /// parse as a JSON object, null input included.
        /// </summary>
        public static string WithoutPreparationFields(string json)
        {
            try
            {
                return WithoutPreparationFields(JObject.Parse(json ?? string.Empty));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Mutates the given JObject in place. Removing a name that is absent does nothing, so
        /// every name in the list can be removed without a presence check.
        /// </summary>
        private static string WithoutPreparationFields(JObject value)
        {
            foreach (var name in PreparationFields)
            {
                value.Remove(name);
            }
            return value.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The refusal names every datasource intent field, props included, in FieldNames order,
        /// and states that nothing was written.
        /// </summary>
        public static string DatasourceRefusal(string storeId)
        {
            return "The store '" + storeId + "' makes a component's content item itself when it places the "
                + "component, so no datasource parent is selected or prepared there: call add-component"
                + " without the datasource fields (" + string.Join(", ",
                ComponentDatasourceIntentArgumentsContract.FieldNames) + "; first values are not taken either), "
                + "then set the new component's fields with edit-fields. Nothing was written.";
        }

        /// <summary>
        /// Returns null when no refusal applies, and also when the JSON cannot be parsed. A refusal
        /// needs both an intent named by a field other than datasourceParentVersion and a page
        /// store whose add makes content.
        /// </summary>
        public static string DatasourceFieldsRefusal(string json, IContentStores stores)
        {
            JObject value;
            try
            {
                value = JObject.Parse(json ?? string.Empty);
            }
            catch (Exception)
            {
                return null;
            }
            string pageStore = value["pageStore"]?.Type == JTokenType.String ? value.Value<string>("pageStore") : null;
            return ComponentDatasourceIntentArgumentsContract.NamesAnIntent(value) && AddMakesContent(stores, pageStore)
                ? DatasourceRefusal(pageStore) : null;
        }

        /// <summary>
        /// Builds one schema-like entry per offered component type. Types with a null entry, empty
        /// name or empty id are skipped, and among types sharing a name (ordinal) only the first is
        /// kept. A non-null only collection keeps just the names it contains, so an empty one
        /// yields an empty list. A null only keeps every type.
        /// </summary>
        public static List<object> Components(string storeId, IEnumerable<ComponentType> offered,
            IReadOnlyCollection<string> only)
        {
            var list = new List<object>();
            foreach (var option in (offered ?? Enumerable.Empty<ComponentType>())
                .Where(o => o != null && !string.IsNullOrEmpty(o.Name) && o.Id != Guid.Empty)
                .GroupBy(o => o.Name, StringComparer.Ordinal)
                .Select(group => group.First()))
            {
                if (only != null && !only.Contains(option.Name, StringComparer.Ordinal))
                {
                    continue;
                }
                // Types the store cannot resolve are left out of the list without raising an
                // error.
                ContentTypeView type = ContractAgentReads.TypeById(storeId, option.Id);
                if (type == null)
                {
                    continue;
                }
                // The fields that play the parent-link and owner-link roles are excluded. When a
                // type has no such field, the id is null and nothing is excluded on that account.
                Guid? parentLink = type.FieldPlaying(ContentFieldRole.ParentLink)?.FieldId;
                Guid? ownerLink = type.FieldPlaying(ContentFieldRole.OwnerLink)?.FieldId;
                // System fields are dropped and the remaining names deduplicated ordinally. That
                // keeps ToDictionary from throwing on a repeated field name.
                var fields = type.Fields
                    .Where(field => field != null && !string.IsNullOrEmpty(field.Name) && field.FieldId != parentLink
                        && field.FieldId != ownerLink && !GetItemsResponsePolicy.IsSystemField(field.Name))
                    .GroupBy(field => field.Name, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToList();
                // Every field is offered as a plain string parameter, and required and
                // fieldDetails are always empty lists.
                list.Add(new
                {
                    name = option.Name,
                    fields = fields.ToDictionary(field => field.Name, _ => new Ixrovik.Ai.Clients.GptFunctionParameter
                    {
                        type = "string"
                    }),
                    required = new List<string>(),
                    fieldDetails = new List<object>()
                });
            }
            return list;
        }
    }

    public static class ComponentDatasourceIntentArgumentsContract
    {
        public const string IntentNotAsPreparedRefusal = "The datasource intent is not the one "
            + "get-component-schema-with-placeholders prepared (pass its datasourceIntent unchanged, adding only "
            + "props), so nothing was added.";

        public const string DatasourceTemplateChangedRefusal = "The kind of content this component type creates "
            + "changed after you prepared it (someone else changed the component type), so nothing was added. "
            + "Prepare it again with get-component-schema-with-placeholders.";

        /// <summary>
        /// The eight intent fields. TryParse requires all eight together, while NamesAnIntent and
        /// AddSchemaProperties treat "datasourceParentVersion" and "props" apart from the rest.
        /// </summary>
        public static readonly string[] FieldNames = new[] { "datasourceParentStore", "datasourceParentId",
            "datasourceParentLanguage", "datasourceParentVersion", "datasourceTemplateId",
            "datasourceItemId", "componentName", "props" };

        /// <summary>
        /// Holds one parsed intent. TryParse leaves ParentExpectedRevision unset;
        /// TryApplyPreparedToOperation fills it from the prepared metadata before the participant
        /// is built.
        /// </summary>
        public sealed class Arguments
        {
            public ContentEditCoordinate Parent { get; set; }
            public string ParentExpectedRevision { get; set; }
            public Guid TemplateId { get; set; }
            public Guid ItemId { get; set; }
            public string ComponentName { get; set; }
            public IReadOnlyDictionary<string, string> Props { get; set; }
            public bool UnversionedStore { get; set; }
        }

        /// <summary>
        /// True when any intent field other than datasourceParentVersion is present, whatever its
        /// value. A request that carries only a version is therefore treated as a plain add.
        /// </summary>
        public static bool NamesAnIntent(JObject value)
        {
            return value != null && FieldNames.Any(name => name != "datasourceParentVersion"
                && value.Property(name) != null);
        }

        /// <summary>
        /// Writes the datasource properties into the function schema and overwrites any entries
        /// with the same names. Six fields are strings, datasourceParentVersion is an integer and
        /// props is an object.
        /// </summary>
        public static void AddSchemaProperties(IDictionary<string, Ixrovik.Ai.Clients.GptFunctionParameter> properties)
        {
            foreach (string name in FieldNames.Where(name => name != "props" && name != "datasourceParentVersion"))
            {
                properties[name] = new Ixrovik.Ai.Clients.GptFunctionParameter
                {
                    type = "string",
                    description = "Optional datasource creation intent, all-or-none. Copy " + name + " unchanged "
                        + "from get-component-schema-with-placeholders preparation. The existing parent must "
                        + "be explicitly user-selected; never infer a folder."
                };
            }
            properties["datasourceParentVersion"] = new Ixrovik.Ai.Clients.GptFunctionParameter
            {
                type = "integer",
                description = "Exact version of the explicitly user-selected existing datasource parent, copied "
                    + "unchanged from preparation: positive for a versioned store; exactly 0 (Current) when the "
                    + "page store's Versions capability is None (unversioned store). Latest-version inference "
                    + "is not accepted."
            };
            properties["props"] = new Ixrovik.Ai.Clients.GptFunctionParameter
            {
                type = "object",
                description = "Only with the complete datasource creation intent above (never on a plain add): "
                    + "the new datasource item's first values, exact writable field names from preparation "
                    + "mapped to string or null values. A plain add takes no props; set the new "
                    + "component's fields after the add with edit-fields."
            };
        }

        /// <summary>
        /// Accepts an intent only if it matches what preparation recorded. error is preset to the
        /// not-as-prepared refusal, so every early false reports that unless a later step replaces
        /// it.
        /// </summary>
        public static bool TryApplyPreparedToOperation(Arguments arguments, Ixrovik.Operations.AddComponentOperation operation,
            ComponentDatasourceIntentMetadata metadata, out string error)
        {
            error = IntentNotAsPreparedRefusal;
            if (arguments == null || operation?.ExpectedCoordinate == null || metadata == null)
            {
                return false;
            }
            ComponentDatasourceIntentMetadataRequest request = metadata.Request;
            // Only the exact value "shared" selects the shared layout. Any other value, null
            // included, is compared as the final layout.
            Ixrovik.Content.Layout.Model.LayoutKind expectedKind = operation.ExpectedLayoutKind == "shared"
                ? Ixrovik.Content.Layout.Model.LayoutKind.Shared
                : Ixrovik.Content.Layout.Model.LayoutKind.Final;
            // Every coordinate of the prepared request must equal the operation and arguments:
            // page, layout kind, versioning, component type, placeholder (ordinal), parent, item
            // GUID and item name. One difference rejects the whole intent.
            if (!request.PageCoordinate.Equals(operation.ExpectedCoordinate)
                || request.Kind != expectedKind
                || request.UnversionedStore != arguments.UnversionedStore
                || request.ComponentTypeId != operation.ComponentTypeId
                || request.Placeholder != operation.PlaceholderKey
                || !request.ParentCoordinate.Equals(arguments.Parent)
                || request.DatasourceItemId != arguments.ItemId
                || request.DatasourceName != arguments.ComponentName)
            {
                return false;
            }
            // A template mismatch gets its own refusal. It is checked after the match above, so it
            // reports only when everything else was as prepared.
            if (metadata.Datasource.Request.TemplateId != arguments.TemplateId)
            {
                error = DatasourceTemplateChangedRefusal;
                return false;
            }
            // The page revision is compared with the prepared one only when the operation has no
            // composition base. With a base, that base governs the page state instead.
            if (operation.CompositionBase == null
                && !string.Equals(metadata.PageExpectedRevision, operation.ExpectedRevision, StringComparison.Ordinal))
            {
                error = AgentWriteBasis.PageChangedSinceRead(null);
                return false;
            }
            // Takes the parent revision from the metadata just for this attempt. If applying
            // fails, the caller's earlier value is restored, so a rejected attempt leaves the
            // arguments as they were.
            string priorParentVersion = arguments.ParentExpectedRevision;
            arguments.ParentExpectedRevision = metadata.Datasource.ParentExpectedRevision;
            if (TryApplyToOperation(arguments, operation,
                name => metadata.Datasource.WritableFields
                    .Where(field => string.Equals(field.Name, name, StringComparison.Ordinal))
                    .Select(field => field.FieldId), out error))
            {
                return true;
            }
            arguments.ParentExpectedRevision = priorParentVersion;
            return false;
        }

        /// <summary>
        /// This overload treats the store as versioned, so the parent version must be positive.
        /// </summary>
        public static bool TryParse(JObject value, PageMutationArgumentsContract.Arguments page, out Arguments parsed,
            out string error)
        {
            return TryParse(value, page, false, out parsed, out error);
        }

        /// <summary>
        /// Returns true with parsed null when the request names no intent, and that is how a plain
        /// add is recognised. Otherwise all eight fields must be present and valid. For example, a
        /// request with componentName alone passes NamesAnIntent, but its count of 1 is not 8, so
        /// it gets the all-or-none error.
        /// </summary>
        public static bool TryParse(JObject value, PageMutationArgumentsContract.Arguments page, bool unversionedStore,
            out Arguments parsed, out string error)
        {
            parsed = null;
            error = null;
            var properties = value?.Properties().ToList() ?? new System.Collections.Generic.List<JProperty>();
            // Counts every field name, datasourceParentVersion included, even though that field
            // alone does not name an intent.
            int presentIntent = FieldNames.Count(name => properties.Any(property => string.Equals(
                property.Name, name, StringComparison.Ordinal)));
            if (!NamesAnIntent(value))
            {
                return true;
            }
            if (presentIntent != FieldNames.Length)
            {
                error = "Datasource creation arguments are all-or-none; supply the complete exact parent, "
                    + "template, child, name and props intent. " + ComponentContentPlacement.WithoutDatasource;
                return false;
            }
            foreach (string name in FieldNames)
            {
                // Each field must also pass the canonical-property check. Its error text is passed
                // on as given.
                if (!PageMutationArgumentsContract.HasCanonicalProperty(value, name, out _, out error))
                {
                    return false;
                }
            }
            // The store id may be at most 450 characters, with no surrounding whitespace, and must
            // equal the page store by ordinal comparison.
            string storeId = ExactBoundedString(value, "datasourceParentStore", 450, true);
            if (storeId == null || page == null || !string.Equals(storeId, page.PageStore, StringComparison.Ordinal))
            {
                error = "datasourceParentStore must exactly match the page store";
                return false;
            }
            if (!TryNonEmptyGuid(value, "datasourceParentId", out Guid parentId))
            {
                error = "datasourceParentId must be a non-empty GUID; paths are inactive";
                return false;
            }
            // The locale may be at most 50 characters. The wildcard "*" is rejected explicitly.
            string language = ExactBoundedString(value, "datasourceParentLanguage", 50, true);
            if (language == null || language == "*")
            {
                error = "An exact datasource parent locale is required; wildcards and ambient locale inference are inactive";
                return false;
            }
            // The token must be a JSON integer within 0 to int.MaxValue. That range makes the
            // later cast to int exact.
            if (value["datasourceParentVersion"]?.Type != JTokenType.Integer
                || !long.TryParse(value["datasourceParentVersion"].ToString(), out long version)
                || version < 0 || version > int.MaxValue)
            {
                error = "datasourceParentVersion must be an exact nonnegative integer; latest-version inference is inactive";
                return false;
            }
            // An unversioned store needs exactly 0, and a versioned one needs at least 1. So 3
            // fails on an unversioned store, and 0 fails on a versioned one.
            if (unversionedStore ? version != 0 : version <= 0)
            {
                error = "datasourceParentVersion " + version + " is not an exact coordinate of the page store: "
                    + "" + Ixrovik.Providers.ContentStoreVersioning.ExactVersionRule(unversionedStore,
                    "datasource parent") + (unversionedStore
                        ? " (the store's Versions capability is None)"
                        : " (the store is versioned; 0 is not a version)");
                return false;
            }
            if (!TryNonEmptyGuid(value, "datasourceTemplateId", out Guid templateId))
            {
                error = "datasourceTemplateId must be a non-empty GUID; names and paths are inactive";
                return false;
            }
            if (!TryNonEmptyGuid(value, "datasourceItemId", out Guid itemId))
            {
                error = "datasourceItemId must be a caller-selected non-empty GUID";
                return false;
            }
            // componentName has no length limit beyond being non-blank, free of NUL characters and
            // free of surrounding whitespace.
            string name2 = ExactBoundedString(value, "componentName", int.MaxValue, true);
            if (name2 == null)
            {
                error = "componentName must be an exact non-empty datasource item name";
                return false;
            }
            if (value["props"]?.Type != JTokenType.Object)
            {
                error = "props must be an object whose exact field names map to string or null values";
                return false;
            }
            var mapped = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (JProperty prop in ((JObject)value["props"]).Properties())
            {
                // A prop name must be non-blank, untrimmed-equal and free of NUL, and its value
                // must be a JSON string or null. A number or an object is rejected.
                if (string.IsNullOrWhiteSpace(prop.Name) || prop.Name != prop.Name.Trim() || prop.Name.IndexOf('\0') >= 0
                    || prop.Value.Type != JTokenType.String && prop.Value.Type != JTokenType.Null)
                {
                    error = "props must use exact non-empty field names and string or null values";
                    return false;
                }
                string propValue = prop.Value.Type == JTokenType.Null ? null : prop.Value.Value<string>();
                if (propValue?.IndexOf('\0') >= 0)
                {
                    error = "props contains an invalid field value";
                    return false;
                }
                mapped.Add(prop.Name, propValue);
            }
            // Props are wrapped read-only, and the ordinal comparer of the mapped dictionary is
            // kept for lookups.
            parsed = new Arguments
            {
                Parent = new ContentEditCoordinate(new ContentItemAddress(storeId, parentId), language, (int)version),
                TemplateId = templateId,
                ItemId = itemId,
                ComponentName = name2,
                Props = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(mapped),
                UnversionedStore = unversionedStore
            };
            return true;
        }

        /// <summary>
        /// Maps each supplied prop name to exactly one non-empty field id, dropping repeated ids.
        /// No match or several distinct matches is an error. So is a second name that resolves to
        /// an id already taken. Null Props count as none.
        /// </summary>
        public static bool TryCreateParticipant(Arguments arguments, Func<string, IEnumerable<Guid>> resolveWritableField,
            out Ixrovik.ComponentProviders.ComponentDatasourceCreateParticipant participant, out string error)
        {
            participant = null;
            error = null;
            if (arguments == null || resolveWritableField == null)
            {
                error = "Authoritative datasource insert metadata is unavailable";
                return false;
            }
            var fields = new Dictionary<Guid, string>();
            foreach (var supplied in arguments.Props ?? new Dictionary<string, string>())
            {
                List<Guid> matches;
                try
                {
                    // A resolver exception is turned into an error result rather than passed to
                    // the caller.
                    matches = resolveWritableField(supplied.Key)?.Where(id => id != Guid.Empty).Distinct().ToList();
                }
                catch
                {
                    error = "Datasource field metadata could not be resolved";
                    return false;
                }
                if (matches == null || matches.Count != 1)
                {
                    error = "Unknown, ambiguous, protected or unwritable datasource field: " + supplied.Key;
                    return false;
                }
                if (fields.ContainsKey(matches[0]))
                {
                    error = "Duplicate datasource field: " + supplied.Key;
                    return false;
                }
                fields.Add(matches[0], supplied.Value);
            }
            try
            {
                participant = new Ixrovik.ComponentProviders.ComponentDatasourceCreateParticipant(
                    new ContentTemplateRootCreateRequest(arguments.Parent, arguments.TemplateId, arguments.ItemId,
                        arguments.ComponentName, fields),
                    arguments.ParentExpectedRevision, arguments.UnversionedStore);
                return true;
            }
            catch (ArgumentException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Attaches a datasource participant only to an operation that has not started. It must
        /// have no intent, no receipts or partial evidence, no dispatch attempt and no component
        /// id. If the participant cannot be built, the operation is left unchanged.
        /// </summary>
        public static bool TryApplyToOperation(Arguments arguments, Ixrovik.Operations.AddComponentOperation operation,
            Func<string, IEnumerable<Guid>> resolveWritableField, out string error)
        {
            error = null;
            if (operation == null)
            {
                error = "A server-built add-component operation is required";
                return false;
            }
            if (operation.DatasourceCreationIntent != null || operation.DatasourceAddLayoutReceipt != null
                || operation.DatasourceAddCreationReceipt != null || operation.DatasourceAddPartialEvidence != null
                || operation.DatasourceAddDispatchAttempted || !string.IsNullOrEmpty(operation.ComponentId))
            {
                error = "Datasource intent and provider evidence must be empty before the server builds the first dispatch";
                return false;
            }
            Ixrovik.ComponentProviders.ComponentDatasourceCreateParticipant participant;
            if (!TryCreateParticipant(arguments, resolveWritableField, out participant, out error))
            {
                return false;
            }
            operation.DatasourceCreationIntent = participant;
            operation.ComponentName = arguments.ComponentName;
            // Sets the id to null so that an empty-string id, which passed the check above, is
            // stored as null.
            operation.ComponentId = null;
            return true;
        }

        /// <summary>
        /// Returns the text only when it is non-blank, within maximumLength and free of NUL. With
        /// trim set, it must also have no leading or trailing whitespace. Such text is rejected
        /// rather than trimmed.
        /// </summary>
        private static string ExactBoundedString(JObject value, string name, int maximumLength, bool trim)
        {
            string text = PageMutationArgumentsContract.ExactString(value, name);
            return !string.IsNullOrWhiteSpace(text) && text.Length <= maximumLength && text.IndexOf('\0') < 0
                && (!trim || text == text.Trim()) ? text : null;
        }

        /// <summary>
        /// Text with surrounding whitespace, text that does not parse as a GUID, and the all-zero
        /// GUID all give false. Any format Guid.TryParse accepts is allowed.
        /// </summary>
        private static bool TryNonEmptyGuid(JObject value, string name, out Guid parsed)
        {
            parsed = Guid.Empty;
            string text = PageMutationArgumentsContract.ExactString(value, name);
            return !string.IsNullOrWhiteSpace(text) && text == text.Trim() && Guid.TryParse(text, out parsed)
                && parsed != Guid.Empty;
        }
    }
}
