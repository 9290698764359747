/*
 * Implements the add-component agent tool: it describes its JSON parameters, decides whether a
 * call needs user approval, and on execution loads a page from the master database, works out the
 * target placeholder and component type, and submits an AddComponentOperation through EditService.
 * ExecuteAsync can run many times while arguments stream in, so most checks return null until
 * isComplete is true. The call id doubles as the operation id, so a repeated call finds the
 * operation it already submitted instead of adding a second component. When props are given, each
 * becomes a separate edit-field operation on the new component's datasource item, and then the
 * component is registered in the agent context.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Utils;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sitecore.Configuration;
using Sitecore.Globalization;
using Version = Sitecore.Data.Version;

namespace Ixrovik.Ai.Functions
{
    public class AddComponentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used twice per call: once to build the provider for the requested page, and again after
        /// the add to build a provider from a freshly reloaded page item when the new component
        /// must be resolved for field edits.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// Both submits operations and is queried by operation id, which lets a repeated call with
        /// the same call id find the component it already added.
        /// </summary>
        private readonly EditService _editService;
        /// <summary>
        /// Decides whether the resolved component type may go into the resolved placeholder; its
        /// error text is returned to the caller as the tool error.
        /// </summary>
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;
        private readonly Agents.IAgentRepository _agentRepository;
        private readonly SpecialFieldsSupport _specialFieldsSupport;

        /// <summary>
        /// Five of the injected services are stored in fields for ExecuteAsync; the trace log and
        /// the optional allowance store are passed to the base class.
        /// </summary>
        public AddComponentFunction(EditService editService, ImageGenerator a, ComponentsProviderFactory componentsProviderFactory, Agents.IAgentRepository agentRepository, SpecialFieldsSupport specialFieldsSupport, ISchemaRestrictionGuard schemaRestrictionGuard, ITraceLog traceLog, IxrovikSettings __, Agents.Allowances.IOperationAllowanceStore allowanceStore = null) : base(traceLog, allowanceStore)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _editService = editService;
            _schemaRestrictionGuard = schemaRestrictionGuard;
            _agentRepository = agentRepository;
            _specialFieldsSupport = specialFieldsSupport;
        }

        /// <summary>
        /// The same string is used as the Type of the AddComponentOperation built in ExecuteAsync.
        /// </summary>
        public override string FunctionName => "add-component";

        public override string Description => "Adds a new component to the page. Requires pageId, pageLanguage and pageVersion. props is optional when creating an empty component; use edit-field later to populate fields.";

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// Six arguments are listed as required, while parentComponentId, index and props may be
        /// omitted; without them the root placeholders are searched, the component is appended, and
        /// no field values are set.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter> {
                    {"type", new GptFunctionParameter {type = "string", description = "The component type"}},
                    {"componentName", new GptFunctionParameter {type = "string", description = SitecoreItemNameValidationHelper.BuildParameterDescription("Optional. Name for the new component.")}},
                    {"pageId", new GptFunctionParameter {type = "string", description = "Required. Page ID to add the component to."}},
                    {"pageLanguage", new GptFunctionParameter {type = "string", description = "Required. Page language."}},
                    {"pageVersion", new GptFunctionParameter {type = "integer", description = "Required. Version of the page (0 for latest)."}},
                    {"parentComponentId", new GptFunctionParameter {type = "string", description = "Id of parent component"}},
                    {"placeholder", new GptFunctionParameter {type = "string", description = "Use get-component-schema-with-placeholders to get a list of available placeholders for the parent component type."}},
                    {"index", new GptFunctionParameter {type = "integer", description = "Position within the placeholder. -1 to append."}},
                    {"props", new GptFunctionParameter {type = "object", description = "Optional. The component properties as a JSON object keyed by field name. Omit props or pass {} to create an empty component. Some special field types require field-specific formats; use field metadata formatInstructions when available."}}
                },
                required = new List<string> { "type", "placeholder", "pageId", "pageLanguage", "pageVersion", "componentName" }
            });
        }

        /// <summary>
        /// Only the display name is set; when the arguments cannot be parsed yet, the display name
        /// is left as it is.
        /// </summary>
        public override async Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            AddComponentFunctionArgs addComponentArgs = this.ParseFunctionArgs<AddComponentFunctionArgs>(extendedToolCall.Function.Arguments);
            if (addComponentArgs == null)
            {
                return;
            }

            extendedToolCall.DisplayName = "Add component '" + addComponentArgs.Type + "'";
        }

        /// <summary>
        /// Determines whether this operation requires approval based on user mode.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Any exception from parsing or from the scope check lands in the catch, which answers
            // like an unparseable call: Required once the call is complete in supervised mode,
            // otherwise Pending.
            try
            {
                var functionArgs = this.ParseFunctionArgs<AddComponentFunctionArgs>(args);
                // A null parse result gives Pending unless the call is both complete and
                // supervised; this holds outside supervised mode too.
                if (functionArgs == null)
                {
                    // During streaming, parsing might fail - return Pending to wait for more complete args
                    return isComplete && context.IsSupervisedMode
                        ? new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will add a component to a page (arguments could not be fully validated)." }
                        : new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting arguments to evaluate approval" };
                }

                // The raw arguments are parsed again so pageId can be read even when they arrive
                // as a JSON string holding JSON; for example a quoted string containing
                // {"pageId":"..."} parses to a JValue, and its text is parsed a second time to
                // reach the object.
                var token = JToken.Parse(args);
                if (token is JValue tokenValue)
                {
                    string str = tokenValue.Value?.ToString();

                    // A blank inner string leaves token null, so pageId below is null and a
                    // supervised call waits or asks for approval.
                    token = !string.IsNullOrWhiteSpace(str) ? JToken.Parse(str) : null;
                }

                var pageId = token?["pageId"]?.ToString();

                if (context.IsSupervisedMode)
                {
                    if (string.IsNullOrWhiteSpace(pageId))
                    {
                        // During streaming, wait for complete args; after complete, require approval to be safe
                        return isComplete
                            ? new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will add a component to a page (pageId not specified)." }
                            : new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting pageId to evaluate approval for add-component." };
                    }

                    // Uses the master database, the same one LoadPageItemFromFunctionArgs reads
                    // the page from.
                    var database = Sitecore.Configuration.Factory.GetDatabase("master");

                    // When IsInAgentWriteScope accepts the page for the create action, the call
                    // goes ahead without approval even in supervised mode.
                    if (IsInAgentWriteScope(context, pageId, database, "create"))
                        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

                    // Falls back to the word component so the summary still reads when type is
                    // missing, e.g. "This will add a 'component' component to a page."
                    var type = functionArgs.Type ?? "component";

                    return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = $"This will add a '{type}' component to a page.", RiskLevel = "low" };
                }
            }
            catch
            {
                return isComplete && context.IsSupervisedMode
                    ? new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will add a component to a page (arguments could not be validated)." }
                    : new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting arguments to evaluate approval" };
            }

            // Only reached outside supervised mode with parseable arguments.
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// Checks pageId, its format and pageLanguage in that order and returns either the page
        /// item or an error result, never both; the first failing check decides the message.
        /// </summary>
        private (Item pageItem, ToolCallResult error) LoadPageItemFromFunctionArgs(AddComponentFunctionArgs functionArgs, bool isComplete)
        {
            if (string.IsNullOrWhiteSpace(functionArgs.PageId))
                return (null, ErrorResult("pageId is required", isComplete));

            if (!ID.TryParse(functionArgs.PageId, out var pageId))
                return (null, ErrorResult("Invalid pageId format", isComplete));

            if (string.IsNullOrWhiteSpace(functionArgs.PageLanguage))
                return (null, ErrorResult("pageLanguage is required", isComplete));

            Language language = Language.Parse(functionArgs.PageLanguage);
            // Any version of 0 or below means latest; e.g. pageVersion 3 loads version 3, while 0
            // or -1 loads the newest version in that language.
            Sitecore.Data.Version version = functionArgs.PageVersion > 0 ? Sitecore.Data.Version.Parse(functionArgs.PageVersion) : Sitecore.Data.Version.Latest;
            Database db = Sitecore.Configuration.Factory.GetDatabase("master");
            Item item = db.GetItem(pageId, language, version);
            if (item == null)
                return (null, ErrorResult("Page not found with the provided pageId", isComplete));

            return (item, null);
        }

        /// <summary>
        /// Turns props into a case-insensitive field map, or null when props is absent or JSON
        /// null, which tells ExecuteAsync to skip field editing; an empty object gives an empty
        /// map, which still sends ExecuteAsync through the datasource checks before an empty field
        /// loop.
        /// </summary>
        private Dictionary<string, JToken> ParseFields(AddComponentFunctionArgs functionArgs)
        {
            if (functionArgs?.FieldsJson == null || functionArgs.FieldsJson.Type == JTokenType.Null)
            {
                return null;
            }

            var fieldsToken = functionArgs.FieldsJson;
            // A string value is treated as serialized JSON: it goes through JsonCleaner's
            // RemoveMarkdownCodeBlock and CleanupJson and is then parsed, and a parse failure
            // throws to ExecuteAsync.
            if (fieldsToken.Type == JTokenType.String)
            {
                var jsonString = fieldsToken.Value<string>();
                jsonString = JsonCleaner.RemoveMarkdownCodeBlock(jsonString ?? string.Empty);
                fieldsToken = JToken.Parse(JsonCleaner.CleanupJson(jsonString, out _));
            }

            // Arrays and scalars, including a string that parses to one, are rejected;
            // ExecuteAsync turns this exception into an error result.
            if (fieldsToken.Type != JTokenType.Object)
            {
                throw new InvalidOperationException("props must be a JSON object keyed by field name.");
            }

            // Keys are compared ignoring case, so {"Title":1,"title":2} makes ToDictionary throw
            // on the duplicate key, which ExecuteAsync also reports as unparseable props.
            return ((JObject)fieldsToken)
                .Properties()
                .ToDictionary(
                    x => x.Name,
                    x => x.Value,
                    StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Runs once per partial or complete set of arguments; null means there is no result yet,
        /// and most validation failures return null until isComplete is true so a half-streamed
        /// call is not rejected early.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                return null;
            }

            var functionArgs = this.ParseFunctionArgs<AddComponentFunctionArgs>(args);
            if (functionArgs == null)
            {
                return null;
            }

            Dictionary<string, JToken> fields;
            try
            {
                fields = ParseFields(functionArgs);
            }
            catch (Exception ex)
            {
                // While streaming, a props parse failure only defers the call; once complete it is
                // logged and returned as an error with an example of valid props.
                if (!isComplete)
                    return null;

                TraceLog.Error<AddComponentFunction>("COULD NOT PARSE FIELDS JSON: " + functionArgs.FieldsJson?.ToString(), ex);
                return new ToolCallResult
                {
                    Error = "Could not parse props. Provide props as a JSON object like {} or {\"Title\":\"Example\"}. " + ex.Message
                };
            }

            (var targetPageItem, var error) = LoadPageItemFromFunctionArgs(functionArgs, isComplete);

            if (error != null)
                return error;

            var componentsProvider = _componentsProviderFactory?.GetProviderForPageItem(targetPageItem);
            if (componentsProvider == null)
                return ErrorResult("Cannot create components provider for the specified page", isComplete);

            // A parent id passed directly is kept unless the placeholder carries one in its
            // suffix, which then takes its place.
            string parentComponentId = functionArgs.ParentComponentId;
            // A dynamic placeholder key such as content_{...} is split at its last underscore:
            // braces are stripped, and if the rest parses as a GUID it becomes the parent
            // component id and the placeholder is cut back to content. A key like main_area, whose
            // suffix is not a GUID, is left unchanged.
            if (!string.IsNullOrEmpty(functionArgs.Placeholder))
            {
                var ph = functionArgs.Placeholder;
                int underscoreIndex = ph.LastIndexOf('_');
                // underscoreIndex > 0 skips a leading underscore and the upper bound skips a
                // trailing one, so the suffix taken below is never empty.
                if (underscoreIndex > 0 && underscoreIndex < ph.Length - 1)
                {
                    var possibleId = ph.Substring(underscoreIndex + 1).Trim();
                    if (possibleId.StartsWith("{") && possibleId.EndsWith("}") && possibleId.Length > 2)
                        possibleId = possibleId.Substring(1, possibleId.Length - 2);
                    if (Guid.TryParse(possibleId, out var parsedParentId))
                    {
                        // Guid.ToString yields the lowercase form without braces.
                        parentComponentId = parsedParentId.ToString();
                        functionArgs.Placeholder = ph.Substring(0, underscoreIndex);
                    }
                }
            }

            // Without a parent the page's root placeholders are searched; with one, only that
            // component's placeholders. The list is only used by the key lookup below.
            List<string> placeholders = string.IsNullOrEmpty(parentComponentId) ? componentsProvider.GetRootPlaceholders() : componentsProvider.GetPlaceholders(parentComponentId);
            if (string.IsNullOrEmpty(functionArgs.Placeholder))
                return isComplete ? new ToolCallResult { Error = "placeholder is required. Use get-component-schema-with-placeholders to choose a valid placeholder." } : null;

            if (string.IsNullOrEmpty(functionArgs.Type))
                return isComplete ? new ToolCallResult { Error = "type is required. Choose one of the component types available for the target placeholder." } : null;

            // Spaces are removed from the requested type and, further down, from each insert
            // option's name, so "Hero Banner" and "HeroBanner" match; the comparison is still
            // case-sensitive.
            string componentType = functionArgs.Type.Replace(" ", "");
            // Validation needs the full dynamic key, so the parent id is appended in its Sitecore
            // ID string form after an underscore; without a parent the bare name is validated.
            string placeholderForValidation = !string.IsNullOrEmpty(parentComponentId)
                ? functionArgs.Placeholder + "_" + ID.Parse(parentComponentId)
                : functionArgs.Placeholder;

            if (!componentsProvider.IsValidPlaceholder(placeholderForValidation))
                return isComplete ? new ToolCallResult { Error = "Placeholder is invalid" } : null;

            // Takes the first listed placeholder that equals the requested name, starts with
            // name_, or whose last path segment equals the name or starts with name-; e.g. for
            // content, the entries content, content_{id}, /main/content and /main/content-2 all
            // qualify, and list order decides between them.
            var placeholderKey = placeholders.FirstOrDefault(x =>
            {
                if (x.Equals(functionArgs.Placeholder, StringComparison.InvariantCultureIgnoreCase))
                    return true;
                if (x.StartsWith(functionArgs.Placeholder + "_", StringComparison.InvariantCultureIgnoreCase))
                    return true;

                var pathPart = x;
                var lastSlash = x.LastIndexOf('/');
                // A trailing slash leaves pathPart as the whole entry, since no segment follows
                // it.
                if (lastSlash >= 0 && lastSlash < x.Length - 1)
                    pathPart = x.Substring(lastSlash + 1);

                return pathPart.Equals(functionArgs.Placeholder, StringComparison.InvariantCultureIgnoreCase) ||
                       pathPart.StartsWith(functionArgs.Placeholder + "-", StringComparison.InvariantCultureIgnoreCase);
            });

            if (placeholderKey == null)
                return isComplete ? new ToolCallResult { Error = "Placeholder not found" } : null;

            // Id is the tool call id, which lets a repeated call find this operation again through
            // GetEditOperation.
            var operation = new AddComponentOperation
            {
                Id = callId,
                Type = "add-component",
                User = user,
                MainItem = new ItemDescriptor(targetPageItem),
                ComponentName = functionArgs.ComponentName,
                ToolCallId = context?.CurrentToolCall?.ToolCallId
            };

            // The type id comes from the insert options of the matched key; a type not offered
            // there yields null.
            var insertOptions = componentsProvider.GetInsertOptions(placeholderKey);
            var componentTypeId = insertOptions
                .FirstOrDefault(x => x.Name.Replace(" ", "") == componentType)?.Id;

            // A type not offered in the chosen placeholder starts a search up the component tree
            // for a placeholder that does offer it, and the component is added there instead.
            if (componentTypeId == null)
            {
                // When not complete (args still streaming), wait for full type before resolving
                if (!isComplete)
                    return null;

                // The search starts from the component that owns placeholderKey and checks the
                // placeholder that component itself sits in.
                var component = componentsProvider.GetParentComponentFromPlaceholder(placeholderKey);
                var placeholder = FindMatchingPlaceholder(component, componentType, componentsProvider);
                if (placeholder != null)
                {
                    functionArgs.Placeholder = placeholder;
                    // The type id is looked up again from the new placeholder's options;
                    // FindMatchingPlaceholder only returns a placeholder where this same lookup
                    // succeeds.
                    insertOptions = componentsProvider.GetInsertOptions(placeholder);
                    componentTypeId = insertOptions
                        .FirstOrDefault(x => x.Name.Replace(" ", "") == componentType)?.Id;
                    placeholderKey = placeholder;
                }
                else
                {
                    // The error lists the types offered in the originally matched placeholder,
                    // with their spaces kept.
                    return new ToolCallResult
                    {
                        Error = $"Cannot insert {componentType} here. Either choose a different placeholder or a different component type. Valid types:" + string.Join(",", insertOptions.Select(x => x.Name))
                    };
                }
            }

            // selectedType supplies the option's display name for the guard; the spaceless
            // requested type is used only if no option has this id.
            var selectedType = insertOptions.FirstOrDefault(x => x.Id == componentTypeId.Value);
            if (!_schemaRestrictionGuard.IsComponentTypeAllowed(targetPageItem, placeholderKey, componentTypeId.Value, selectedType?.Name ?? componentType, out var schemaError))
            {
                return new ToolCallResult
                {
                    Error = schemaError
                };
            }

            operation.ComponentTypeId = componentTypeId.Value;
            operation.PlaceholderKey = placeholderKey;
            operation.PlaceholderIndex = functionArgs.Index;

            // Any negative index, including the default -1, becomes int.MaxValue, which places the
            // component at the end of the placeholder.
            if (operation.PlaceholderIndex < 0)
                operation.PlaceholderIndex = int.MaxValue;

            // If an operation with this call id already exists, the component was added by an
            // earlier call and is not added again; the stored operation supplies the component id.
            var existingOp = _editService.GetEditOperation(operation.Id);

            if (existingOp == null)
            {
                // A blank error string means success; the new component id is then read from
                // operation.ComponentId.
                var executeError = await ExecuteOperation(operation, context, targetPageItem);

                if (!string.IsNullOrWhiteSpace(executeError))
                    return isComplete ? new ToolCallResult { Error = executeError } : null;

                // Waits 800 ms after a successful add before the component is looked up; a reused
                // operation skips this wait.
                await Task.Delay(800);
            }
            else
            {
                // If the stored operation is not an AddComponentOperation, operation becomes null
                // and the id check below reports failure.
                operation = existingOp as AddComponentOperation;
            }

            List<Task> longRunningTasks = new List<Task>();

            if (string.IsNullOrWhiteSpace(operation?.ComponentId))
                return isComplete ? new ToolCallResult { Error = "Could not create component. No component id was returned by the add operation." } : null;

            // Everything below applies props; each failure path from here still reports the new
            // component id, since the component already exists.
            if (fields != null)
            {
                // The component is looked up with the current provider and with a provider built
                // from a reloaded page item; the fresh result and provider are used only when the
                // first lookup finds nothing.
                var component = componentsProvider.GetComponent(operation.ComponentId);
                var reloadedPageItem = targetPageItem.Database.GetItem(targetPageItem.ID, targetPageItem.Language, targetPageItem.Version);
                var freshProvider = reloadedPageItem != null ? _componentsProviderFactory?.GetProviderForPageItem(reloadedPageItem) : null;
                var freshComponent = freshProvider?.GetComponent(operation.ComponentId);

                if (component == null && freshComponent != null)
                {
                    component = freshComponent;
                    if (freshProvider != null)
                        componentsProvider = freshProvider;
                }

                if (component == null)
                    return isComplete
                        ? new ToolCallResult
                        {
                            Message = "New component id: " + operation.ComponentId,
                            Error = "Component was created but could not be resolved on the page, so fields were not applied."
                        }
                        : null;

                // Field values are written to the datasource item, so a component without one
                // cannot take props here.
                if (component.DataSourceItem == null)
                    return isComplete
                        ? new ToolCallResult
                        {
                            Message = "New component id: " + operation.ComponentId,
                            Error = "This component has no datasource item, so fields cannot be set during add-component."
                        }
                        : null;

                // The datasource is loaded in the page's language and version, and its template
                // decides which prop keys are valid.
                var datasourceItem = targetPageItem.Database.GetItem(component.DataSourceItem.ID, targetPageItem.Language, targetPageItem.Version);
                if (datasourceItem == null)
                    return isComplete
                        ? new ToolCallResult
                        {
                            Message = "New component id: " + operation.ComponentId,
                            Error = "Component datasource item could not be loaded, so fields were not applied."
                        }
                        : null;

                var template = targetPageItem.Database.GetTemplate(datasourceItem.TemplateID);
                if (template == null)
                    return isComplete
                        ? new ToolCallResult
                        {
                            Message = "New component id: " + operation.ComponentId,
                            Error = "Component datasource template could not be loaded, so fields were not applied."
                        }
                        : null;

                foreach (var field in fields)
                {
                    // Template fields are matched to prop keys ignoring case, so a prop named
                    // title fills the field Title.
                    var templateField = template.Fields
                        .FirstOrDefault(f => f.Name.ToLowerInvariant() == field.Key.ToLowerInvariant());

                    // An unknown key stops the loop; fields handled earlier in the loop have
                    // already been submitted.
                    if (templateField == null)
                    {
                        if (!isComplete)
                            return null;

                        return new ToolCallResult
                        {
                            Message = "New component id: " + operation.ComponentId,
                            Error = "Invalid field " + field.Key + "!. The component has been created nonetheless. Use the its component id " + operation.ComponentId + " to update fields."
                        };
                    }

                    // Each field edit gets its own id, callId plus _ plus the field's GUID, so
                    // edits from one call never share an id with each other or with the add
                    // operation.
                    var opId = callId + "_" + templateField.ID.Guid.ToString();
                    var targetField = datasourceItem.Fields[templateField.ID];

                    if (targetField == null)
                        return isComplete
                            ? new ToolCallResult
                            {
                                Message = "New component id: " + operation.ComponentId,
                                Error = "Field " + field.Key + " could not be loaded from the datasource item."
                            }
                            : null;

                    // The JSON value is turned into a field string and then normalized for the
                    // field's type, with SpecialFieldsSupport passed in for special field formats.
                    var rawValue = FieldValueFormatParsers.ConvertTokenToFieldString(field.Value);
                    var normalizationResult = FieldValueFormat.Normalize(targetField, rawValue, isComplete, _specialFieldsSupport);
                    // A deferral returns null whatever isComplete is, and fields after this one
                    // are not processed in this call.
                    if (normalizationResult.DeferUntilComplete)
                    {
                        return null;
                    }

                    if (!normalizationResult.Success)
                    {
                        return isComplete
                            ? new ToolCallResult
                            {
                                Message = "New component id: " + operation.ComponentId,
                                Error = "Invalid value for field " + field.Key + ": " + normalizationResult.Error
                            }
                            : null;
                    }

                    var editOp = new EditFieldOperation
                    {
                        Id = opId,
                        FieldId = templateField.ID.Guid,
                        ItemId = datasourceItem.ID.Guid,
                        Type = "edit-field",
                        User = user,
                        Value = normalizationResult.NormalizedValue,
                        MainItem = new ItemDescriptor(targetPageItem),
                        ToolCallId = context?.CurrentToolCall?.ToolCallId
                    };

                    // Each edit is awaited before the next, with a 20 ms pause between them.
                    await _editService.Execute(editOp, context.Session, false, true, false);
                    await Task.Delay(20);
                }
            }

            // Registers the new component in the agent context, using whichever provider resolved
            // it, before the success result is returned.
            await AddComponentToContextAsync(context, operation.ComponentId, targetPageItem, _agentRepository, context.IsSupervisedMode, componentsProvider);

            return new ToolCallResult()
            {
                Message = "New component id: " + operation.ComponentId,
                LongRunningTasks = longRunningTasks
            };
        }

        /// <summary>
        /// Walks up from the given component: if its own placeholder offers the type, that
        /// placeholder is returned; otherwise the same check runs on its parent, until a match or a
        /// component with no parent. E.g. with Page &gt; Row &gt; Column, a type refused inside
        /// Column is tried in Column's placeholder, then in Row's.
        /// </summary>
        private string FindMatchingPlaceholder(ComponentData component, string componentType, IComponentsProvider componentsProvider)
        {
            if (component != null)
            {
                var insertOptions = componentsProvider.GetInsertOptions(component.Placeholder);

                var componentTypeId = insertOptions
                    .FirstOrDefault(x => x.Name.Replace(" ", "") == componentType)?.Id;
                if (componentTypeId != null)
                    return component.Placeholder;

                var parentComponent = componentsProvider.GetParentComponent(component.Id);
                if (parentComponent == null)
                    return null;
                else
                    return FindMatchingPlaceholder(parentComponent, componentType, componentsProvider);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sets MainItem to the page before submitting, then returns EditService's result string,
        /// which the caller treats as an error when not blank.
        /// </summary>
        private async Task<string> ExecuteOperation(EditOperation operation, AgentFunctionCallContext context, Item pageItem)
        {
            operation.MainItem = new ItemDescriptor(pageItem);
            return await _editService.Execute(operation, context.Session, false, true, false);
        }

        /// <summary>
        /// Deserialization target for the tool arguments; each property maps to the JSON key of the
        /// same name in the parameter schema.
        /// </summary>
        public class AddComponentFunctionArgs
        {
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("componentName")]
            public string ComponentName { get; set; }
            /// <summary>
            /// Kept as a raw token because props may arrive as an object or as a string of JSON;
            /// ParseFields handles both.
            /// </summary>
            [JsonProperty("props")]
            public JToken FieldsJson { get; set; }
            [JsonProperty("pageId")]
            public string PageId { get; set; }
            [JsonProperty("pageLanguage")]
            public string PageLanguage { get; set; }
            [JsonProperty("pageVersion")]
            public int PageVersion { get; set; } // 0 for latest version
            [JsonProperty("parentComponentId")]
            public string ParentComponentId { get; set; }
            [JsonProperty("placeholder")]
            public string Placeholder { get; set; }
            /// <summary>
            /// Defaults to -1 so an omitted index means append, which ExecuteAsync maps to
            /// int.MaxValue.
            /// </summary>
            [JsonProperty("index")]
            public int Index { get; set; } = -1;
        }
    }
}
