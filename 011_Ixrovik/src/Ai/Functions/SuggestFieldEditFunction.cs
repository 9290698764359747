/*
 * Files a pending field-value suggestion against an item shown on a main page, without writing the
 * field itself. ExecuteAsync checks the raw argument JSON, refuses executable content and missing
 * ids, then picks a route. Stores edited through the editing contract go to
 * ExecuteOnContractAsync: it acts as the verified person behind the turn, resolves a component's
 * data source, opens an editing view and accepts only exactly canonical values. Other stores
 * resolve the item and field directly, and SuggestedValue converts or refuses the value. Both
 * routes resolve the main item, re-check read access on both rows, build a SuggestedEdit with
 * status "pending" and hand it to _create. GetApprovalInfo and ExecuteAsync both run the
 * field/value pair from SuggestedValues through ExecutableContentRefusal.
 */
using Ixrovik.Ai.Clients;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using System.Linq;
using Ixrovik.SuggestedEdits;
using System.Threading.Tasks;
using Ixrovik.Users;
using Ixrovik.Operations;
using Ixrovik.Content;
using Ixrovik.Content.Security;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Extensions.FieldEdit;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Collaboration agent function for creating field-value suggestions.
    /// </summary>
    public class SuggestFieldEditFunction : BaseAgentFunction
    {
        /// <summary>
        /// Slots: {0} field name, {1} field kind, {2} store id, {3} the expected-spelling hint for
        /// the kind, which may be empty.
        /// </summary>
        internal const string NotCanonicalSuggestionFormat = "The suggested value for '{0}' is not spelled as a canonical {1} value, which is the spelling suggestions on the content store '{2}' take. Nothing was saved. {3}";
        /// <summary>
        /// Slots: {0} component id; {1} to {3} the item, store and language the page actually
        /// reads; {4} to {7} the item, store, language and version the call names.
        /// </summary>
        internal const string ComponentDataSourceMismatchFormat = "The component '{0}' on the main page reads the item {1} of the content store '{2}' ({3}), not the item {4} of '{5}' ({6}, version {7}) this call names.";
        /// <summary>
        /// Starts with a space so it can be appended straight after a refusal sentence, as
        /// ComponentItemOf does with both of its refusals.
        /// </summary>
        internal const string NothingSaved = " Nothing was saved.";
        internal const string UnknownPersonRefusalFormat = "Suggestions on the content store '{0}' are read as the person who started the agent, and this call has no verified person to act as.";
        internal const string NoFieldKeyRefusalFormat = "The content store '{0}' issues no field key for '{1}', so the suggestion cannot be addressed to the field and nothing was saved.";
        internal const string NonCanonicalValueFormat = "The suggested value for '{0}' is not spelled as a canonical {1} value, so nothing was saved. Use the spelling get_items shows for the field.";

        /// <summary>
        /// Passes no creator, so suggestions are stored through SuggestedEditsService by
        /// CreateThroughService; the internal constructor accepts a replacement.
        /// </summary>
        public SuggestFieldEditFunction(Ixrovik.ITraceLog traceLog, SuggestedEditsService suggestedEditsService, IContentExtensions extensions = null) : this(traceLog, suggestedEditsService, extensions, null)
        {
        }

        private readonly IContentExtensions _extensions;

        /// <summary>
        /// Receives the resolved main item row and the finished suggestion. True means it was
        /// stored; false is reported to the caller as an id that already exists.
        /// </summary>
        private readonly Func<ContractRow, SuggestedEdit, Task<bool>> _create;

        internal SuggestFieldEditFunction(Ixrovik.ITraceLog traceLog, SuggestedEditsService suggestedEditsService, IContentExtensions extensions, Func<ContractRow, SuggestedEdit, Task<bool>> create) : base(traceLog)
        {
            _suggestedEditsService = suggestedEditsService;
            // With no extensions passed, the global service provider is asked. If that yields
            // nothing, _extensions stays null, which makes TakesContractPath false and
            // AttributionRefusal return null.
            _extensions = extensions ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(IContentExtensions)) as IContentExtensions;
            _create = create ?? CreateThroughService;
        }

        /// <summary>
        /// Files the suggestion under the resolved main row's store, id, locale and version, not
        /// under the raw argument values.
        /// </summary>
        private Task<bool> CreateThroughService(ContractRow mainItem, SuggestedEdit suggestion)
            => _suggestedEditsService.TryCreateSuggestedEditAsync(mainItem.StoreId, mainItem.ItemId, mainItem.Locale, mainItem.Version, suggestion);

        /// <summary>
        /// The value a suggestion on this field stores, or the reason it cannot be used
        /// as one: the canonical spelling on a store whose suggestions take it, and the
        /// value as given everywhere else.
        /// </summary>
        private (string value, string refusal) SuggestedValue(string store, FieldValue field, string value)
        {
            // On a store that does not take canonical spelling, the value is stored exactly as
            // given, and no writability check happens here.
            if (!SuggestsCanonically(store, field)) { return (value, null); }

            // The converted text, not the agent's raw text, is what gets checked and, if it
            // passes, stored as the new value.
            var canonical = AgentCanonicalSpelling.Input(field.Kind, value);
            if (!FieldSerializers.CanonicalFieldValues.IsCanonical(field.Kind, canonical))
            {
                // TrimEnd drops the trailing space left when For has no hint for the kind and the
                // empty string fills the last slot.
                return (null, $"The suggested value for '{field.Name}' is not spelled as a canonical {field.Kind} value, which is the spelling suggestions on the content store '{store}' take. Nothing was saved. {AgentCanonicalSpelling.For(field.Kind) ?? string.Empty}".TrimEnd());
            }

            // Writability is only checked on this canonical route, after the spelling, so a badly
            // spelled value on a read-only field reports the spelling first.
            if (!field.CanWrite)
            {
                return (null, $"The field '{field.Name}' cannot be edited: {field.ReadOnlyReason}");
            }

            return (canonical, null);
        }

        // Whether suggestions on the store take the canonical spelling for this field's kind.
        private bool SuggestsCanonically(string store, FieldValue field)
        {
            // An unfenced store never takes the canonical spelling; this is decided before any
            // backend is resolved.
            if (UnfencedAgentSave.StoreSavesUnfenced(_extensions, store)) { return false; }

            try
            {
                // Both the store-wide Save route and the Save route for this field's kind must be
                // the contract. A contract store that routes this kind elsewhere stores the value
                // as given.
                var backend = ContractAgentReads.Stores?.Resolve(store);
                return backend != null
                    && ContractEditingRoute.Decide(backend, ContentOperation.Save).IsContract
                    && ContractEditingRoute.Decide(backend, ContentOperation.Save,
                        new[] { field.Kind }).IsContract;
            }
            catch (Exception)
            {
                // Any failure while resolving or deciding counts as not canonical, so the value is
                // stored as given rather than refused.
                return false;
            }
        }

        // Whether the store is edited through the editing contract rather than a field-edit preparation extension.
        private bool TakesContractPath(string store)
        {
            // Without a store id or an extension registry, the call always takes the direct route
            // in ExecuteAsync.
            if (string.IsNullOrWhiteSpace(store) || _extensions == null) { return false; }

            try
            {
                // A field-edit preparation extension on the store wins, even where the backend
                // would decide Save through the contract.
                if (_extensions.Of<IFieldEditPreparationExtension>(store) != null) { return false; }

                var backend = ContractAgentReads.Stores?.Resolve(store);
                return backend != null
                    && ContractEditingRoute.Decide(backend, ContentOperation.Save).IsContract;
            }
            catch (Exception)
            {
                // A failure picks the direct route, where the itemId must then parse as a GUID.
                return false;
            }
        }

        private readonly SuggestedEditsService _suggestedEditsService;
        public override string FunctionName => "suggest-field-edit";

        public override string Description => "Suggest a field edit";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// The schema requires itemId while ExecuteAsync also accepts componentId alone. The
        /// property names here must match AllowedArguments, or the validator rejects calls the
        /// schema advertises.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "store", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. The exact content store id of the item (itemId/componentId), as its rows name it under 'store'."
                        }
                    },
                    {
                        "mainItemStore", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. The exact content store id of the main page."
                        }
                    },
                    {
                        "itemId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The id of the item to update (component or page). Prefer itemId; componentId is accepted as an alias."
                        }
                    },
                    {
                        "componentId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Alias for itemId. Prefer itemId."
                        }
                    },
                    {
                        "field", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The name or ID of the field to update"
                        }
                    },
                    {
                        "value", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The suggested field value in the canonical spelling get-items and get-page-content show for the field (copy it and change it). Per field kind: text and multi-line text as plain text; rich text as HTML without CDATA, a link to an item as href=\"ixrovik:entry/<store>/<id>\"; a checkbox as true or false; an integer as digits (42) and a number with a dot (3.14); a date as ISO 8601 ending in Z for UTC (2026-09-21T00:00:00Z); a reference as ixrovik:entry/<store>/<id> for another item and ixrovik:asset/<store>/<id> for a media item, where <store> is the exact store identity and <id> the target's id as that store's references spell it (the item GUID on a store whose references show GUIDs); a reference list as a JSON array of references; a general link as a JSON object (for example {\"type\":\"external\",\"url\":\"https://example.com\",\"text\":\"Example\"} or {\"type\":\"entry\",\"reference\":\"ixrovik:entry/<store>/<id>\"}); an image as {\"asset\":\"ixrovik:asset/<store>/<id>\"} with the asset reference copied exactly as a tool answered it (plus \"alt\" only where the field's own value carries one); a file as ixrovik:asset/<store>/<id>; a name/value list as a JSON array of {\"key\":\"...\",\"value\":\"...\"} objects; JSON as the JSON text. An empty string clears the field. A value in any other spelling (a bare GUID, 1/0, a store's own markup) is refused with the expected spelling and nothing is written. System fields (names starting with __) and field types without a canonical form take the value exactly as get-items shows it."
                        }
                    },
                    {
                        "language", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. Item language (e.g. 'en')."
                        }
                    },
                    {
                        "version", new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Required concrete item version; 0 is Current for an unversioned store."
                        }
                    },
                    {
                        "mainItemId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. Main page item ID."
                        }
                    },
                    {
                        "mainItemLanguage", new GptFunctionParameter
                        {
                            type = "string",
                            description = "Required. Main page language."
                        }
                    },
                    {
                        "mainItemVersion", new GptFunctionParameter
                        {
                            type = "integer",
                            description = "Required. Main page version."
                        }
                    }
                },
                required = new List<string> { "store", "mainItemStore", "version", "itemId", "field", "value", "language", "mainItemId", "mainItemLanguage", "mainItemVersion" }
            });
        }

        /// <summary>
        /// Checks only the shape of the raw JSON: one object, no name outside AllowedArguments, and
        /// exact store ids under store and mainItemStore. Each ?? runs only when the check before
        /// it returned null, so the first failure wins; {"store":"s","extra":1} reports extra
        /// before any store check.
        /// </summary>
        internal static bool TryValidatePersistedArguments(string json, out string error)
        {
            var arguments = AgentToolArguments.ParseObject(json);
            error = arguments is null
                ? "suggest-field-edit takes one argument object"
                : AgentToolArguments.UnknownArgument(arguments, AllowedArguments)
                    ?? (AgentToolArguments.ExactStoreOf(arguments, "store") is null
                        ? AgentToolArguments.StoreRequired("store")
                        : null)
                    ?? (AgentToolArguments.ExactStoreOf(arguments, "mainItemStore") is null
                        ? AgentToolArguments.StoreRequired("mainItemStore")
                        : null);
            // A null error is the only success; the caller shows the error text as the tool's
            // answer.
            return error is null;
        }

        /// <summary>
        /// Names accepted by TryValidatePersistedArguments; keep in step with the schema properties
        /// and EditFieldFunctionArgs.
        /// </summary>
        private static readonly string[] AllowedArguments = new[]
        {
            "store", "itemId", "componentId", "field", "value", "language",
            "version", "mainItemStore", "mainItemId", "mainItemLanguage", "mainItemVersion"
        };

        /// <inheritdoc />
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Partial or blank arguments never need approval; the decision waits for the complete
            // call.
            if (!isComplete || string.IsNullOrWhiteSpace(args)) { return new ApprovalInfo { Status = ApprovalStatus.NotRequired }; }

            EditFieldFunctionArgs parsed;
            // Arguments that fail to parse need no approval, so no card is shown for them.
            try { parsed = ParseFunctionArgs<EditFieldFunctionArgs>(args); }
            catch (Exception) { parsed = null; }

            // A null from Approval means the pair needs no card and falls back to NotRequired;
            // otherwise the card shows the "suggest setting" action with the field and value.
            return parsed is null
                ? new ApprovalInfo { Status = ApprovalStatus.NotRequired }
                : ExecutableContentRefusal.Approval(SuggestedValues(parsed), "suggest setting")
                  ?? new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// What an approval card shows before the suggestion runs — a suggestion stores
        /// whatever it is handed for as long as it exists, which is exactly what the
        /// card is for.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> SuggestedValues(EditFieldFunctionArgs args)
            => [new KeyValuePair<string, string>(string.IsNullOrWhiteSpace(args.Field) ? "(unnamed)" : args.Field, args.Value)];

        /// <inheritdoc />
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // A null result for incomplete or blank arguments is no answer at all, not an error.
            if (!isComplete) { return null; }
            if (string.IsNullOrWhiteSpace(args)) { return null; }
            // The shape check runs before typed parsing, so unknown argument names and inexact
            // store ids are refused before anything is read.
            if (!TryValidatePersistedArguments(args, out var refused)) { return new ToolCallResult { Error = refused }; }

            var functionArgs = ParseFunctionArgs<EditFieldFunctionArgs>(args);
            if (functionArgs == null) { return null; }

            // The same field/value pair the approval card showed is checked here, so execution is
            // held to the same rule.
            var foreign = ExecutableContentRefusal.For(
                context, SuggestedValues(functionArgs));
            if (foreign is not null) { return new ToolCallResult { Error = foreign }; }

            // itemId wins when both are given; componentId is only a fallback. Example: itemId ""
            // and componentId "c1" resolve to "c1".
            var resolvedItemId = !string.IsNullOrEmpty(functionArgs.ItemId)
                ? functionArgs.ItemId
                : functionArgs.ComponentId;

            // Runs before the route split, so a call must name an item or a component even though
            // the contract route may replace the id later.
            if (string.IsNullOrEmpty(resolvedItemId))
            {
                return new ToolCallResult { Error = "itemId is required" };
            }

            if (string.IsNullOrWhiteSpace(functionArgs.Language))
            {
                return new ToolCallResult { Error = "language is required" };
            }

            if (string.IsNullOrWhiteSpace(functionArgs.MainItemId))
            {
                return new ToolCallResult { Error = "mainItemId is required" };
            }

            if (string.IsNullOrWhiteSpace(functionArgs.MainItemLanguage))
            {
                return new ToolCallResult { Error = "mainItemLanguage is required" };
            }

            // Version is nullable, so a missing target version is refused here; MainItemVersion is
            // a plain int, so only its sign is tested.
            if (!Ixrovik.Reviews.CommentIdentity.IsStore(functionArgs.Store) || !Ixrovik.Reviews.CommentIdentity.IsStore(functionArgs.MainItemStore) || functionArgs.Version is null or < 0 || functionArgs.MainItemVersion < 0)
            {
                return new ToolCallResult { Error = "Explicit page/target stores and concrete nonnegative versions are required." };
            }

            var language = functionArgs.Language;
            var version = functionArgs.Version;

            // The contract route works from the raw arguments and resolves its own item, so none
            // of the GUID parsing below applies to it.
            if (TakesContractPath(functionArgs.Store))
            {
                return await ExecuteOnContractAsync(functionArgs, context, user);
            }

            // Whitespace and braces are stripped first, so a GUID with or without braces parses.
            if (!Guid.TryParse(resolvedItemId.Trim().Trim('{', '}'), out var itemId))
            {
                return new ToolCallResult { Error = "Invalid itemId format" };
            }

            // From here the resolved row's StoreId, ItemId, Locale and Version are used instead of
            // the arguments.
            var item = SuggestedEdits.SuggestedEditIdentity.Resolve(functionArgs.Store, itemId, language, version);
            if (item == null)
            {
                return new ToolCallResult { Error = "Component not found" };
            }

            // Read access is checked before the field lookup, so an unreadable item answers Access
            // denied rather than Unknown field.
            if (!HasSuggestionAccess(item, context, user, ContentAccessRight.Read))
            {
                return new ToolCallResult { Error = "Access denied." };
            }

            // ResolveField takes a GUID as a field id and anything else as a field name.
            var field = ResolveField(item.StoreId, item.ItemId, functionArgs.Field, language, version);
            if (field == null)
            {
                return new ToolCallResult { Error = "Unknown field" };
            }

            if (!field.FieldId.HasValue)
            {
                // A suggestion names the field by id and has nothing else to offer.
                return new ToolCallResult { Error = "This store does not identify fields by id, so a suggestion cannot be addressed to one." };
            }

            // The value can only be judged once the field is known, because the canonical rule
            // depends on the field's kind and the store's route.
            var (savedValue, refusal) = SuggestedValue(item.StoreId, field, functionArgs.Value);
            if (refusal is not null) { return new ToolCallResult { Error = refusal }; }

            if (!Guid.TryParse(functionArgs.MainItemId, out var mainItemGuid))
            {
                return new ToolCallResult { Error = "Invalid mainItemId format." };
            }

            // Copied from the arguments; MainItemVersion is replaced later by the resolved main
            // row's version.
            var effectiveMainItemVersion = functionArgs.MainItemVersion;
            var effectiveMainItemLanguage = functionArgs.MainItemLanguage;

            // Display name for AuthorDisplayName: the user's full name, or else the local part of
            // the account name.
            var functionName = user.FullName ?? AccountNames.LocalName(user.Name);
            // Built before the main item is resolved. OldValue is the field's current canonical
            // value and NewValue the value SuggestedValue returned.
            var suggestedEdit = new SuggestedEdit
            {
                MainItemId = mainItemGuid,
                MainItemStore = functionArgs.MainItemStore,
                TargetStore = item.StoreId,
                MainItemVersion = effectiveMainItemVersion,
                MainItemLanguage = effectiveMainItemLanguage,
                ItemId = Guid.Parse(resolvedItemId),
                ItemLanguage = item.Locale,
                ItemVersion = item.Version,
                FieldId = field.FieldId.Value,
                Author = user.Name,
                AuthorDisplayName = context.Agent.ProfileName + "(executed by " + functionName + ")",
                Created = DateTime.Now,
                Updated = DateTime.Now,
                Status = "pending",
                Type = "FieldValue",
                OldValue = field.CanonicalValue,
                NewValue = savedValue,
                Id = Guid.NewGuid(),
                UpdatedBy = user.Name
            };

            // The main page is resolved by its own store, id, language and version, independent of
            // the target item.
            var mainItem = SuggestedEdits.SuggestedEditIdentity.Resolve(functionArgs.MainItemStore, mainItemGuid, effectiveMainItemLanguage, effectiveMainItemVersion);
            if (mainItem == null)
            {
                return new ToolCallResult { Error = "Main item not found" };
            }

            // Both the main item and the target are checked together right before storing, so the
            // suggestion is filed only where both are readable.
            if (!HasSuggestionAccess(mainItem, context, user, ContentAccessRight.Read) ||
                !HasSuggestionAccess(item, context, user, ContentAccessRight.Read))
            {
                return new ToolCallResult { Error = "Access denied." };
            }

            // The stored main version is the resolved row's, which may differ from the number the
            // call passed.
            suggestedEdit.MainItemVersion = mainItem.Version;

            // A false result from the creator is reported as an existing id and nothing else is
            // returned.
            if (!await _create(mainItem, suggestedEdit))
            {
                return new ToolCallResult { Error = "A suggestion with this id already exists" };
            }

            return new ToolCallResult { Message = "Suggestion created: " + suggestedEdit.Id.ToString() };
        }

        // Like the other suggestion functions, an editing contract store files the edit
        // under the agent running the turn, and only when that store shows the item to that
        // account.
        private async Task<ToolCallResult> ExecuteOnContractAsync(EditFieldFunctionArgs args, AgentFunctionCallContext context, User user)
        {
            var store = args.Store;

            if (!Guid.TryParse(args.MainItemId, out var mainItemId))
            {
                return new ToolCallResult { Error = "Invalid mainItemId format." };
            }

            // Guid.Empty stands for no item named; on the component route it is replaced by the
            // item the component reads.
            var namedItemId = Guid.Empty;
            if (!string.IsNullOrWhiteSpace(args.ItemId) && !Guid.TryParse(args.ItemId.Trim().Trim('{', '}'), out namedItemId))
            {
                return new ToolCallResult { Error = "Invalid itemId format" };
            }

            // One verified person, resolved once: without one — a turn started without a
            // person to act as — the suggestion is refused rather than read as the agent.
            var person = PersonOf(context, user);
            if (person is null)
            {
                return new ToolCallResult { Error = $"Suggestions on the content store '{store}' are read as the person who started the agent, and this call has no verified person to act as." };
            }

            // Everything from here to the end of the method, including the extension calls,
            // Resolve and opening the view, runs with this person as the acting subject.
            using var actingPerson = new ActingSubjectOverrideScope(person);

            // Attribution is checked before any item is read, so a store that cannot attribute the
            // suggestion refuses it before the component or editing view is opened.
            var refusal = AttributionRefusal(store, person);
            if (refusal != null) { return new ToolCallResult { Error = refusal }; }

            // On the component route the item comes from the main page's component, and a named
            // itemId only has to agree with it.
            if (IsComponentTarget(args))
            {
                var component = await ComponentItemOf(args, mainItemId, namedItemId);
                if (component.Refusal != null)
                {
                    return new ToolCallResult { Error = component.Refusal };
                }

                // From here the component's data source item is the target, whatever itemId said;
                // when both were given, ComponentItemOf already required them to match.
                namedItemId = component.ItemId;
            }

            var item = SuggestedEdits.SuggestedEditIdentity.Resolve(store, namedItemId, args.Language, args.Version);
            if (item == null)
            {
                return new ToolCallResult { Error = "Component not found" };
            }

            if (!HasSuggestionAccess(item, context, user, ContentAccessRight.Read))
            {
                return new ToolCallResult { Error = "Access denied." };
            }

            // Opening failures come back with the store's own message. A null result counts as not
            // found, and a result without a view carries the store's refusal text.
            AgentEditingView opened;
            try
            {
                opened = await ContractAgentReads.EditingViewOf(store, item.ItemId, item.Locale, item.Version);
            }
            catch (Exception openFailure)
            {
                return new ToolCallResult { Error = $"The content store '{store}' could not open the item: {openFailure.Message}" };
            }

            if (opened == null)
            {
                return new ToolCallResult { Error = "Component not found" };
            }

            if (opened.View == null)
            {
                return new ToolCallResult { Error = opened.Refusal };
            }

            var view = opened.View;

            // The field is read from the view already opened, not through ResolveField, so its
            // kind, id and current value come from the same read.
            var field = FieldNamed(view, args.Field);
            if (field == null)
            {
                return new ToolCallResult { Error = "Unknown field" };
            }

            // The order fixes which message is shown: unknown field first, then the item's
            // read-only reason, then the field's.
            if (!view.CanEdit)
            {
                return new ToolCallResult { Error = view.ReadOnlyReason };
            }

            if (!field.CanWrite)
            {
                return new ToolCallResult { Error = $"The field '{field.Name}' cannot be edited: {field.ReadOnlyReason}" };
            }

            // Unlike SuggestsCanonically on the direct route, a field kind the contract does not
            // route is refused here rather than stored as given.
            if (!ContractEditingRoute.Decide(ContractAgentReads.Stores?.Resolve(store), ContentOperation.Save,
                    new[] { field.Kind }).IsContract)
            {
                return new ToolCallResult { Error = $"The field '{field.Name}' is a {field.Kind} field, which suggestions do not address on this store." };
            }

            // The raw value is checked with no conversion through AgentCanonicalSpelling, so only
            // exactly canonical text passes, and it is stored unchanged.
            if (!FieldSerializers.CanonicalFieldValues.IsCanonical(field.Kind, args.Value))
            {
                return new ToolCallResult { Error = $"The suggested value for '{field.Name}' is not spelled as a canonical {field.Kind} value, so nothing was saved. Use the spelling get_items shows for the field." };
            }

            var fieldId = field.FieldId ?? Guid.Empty;
            if (fieldId == Guid.Empty)
            {
                return new ToolCallResult { Error = $"The content store '{store}' issues no field key for '{field.Name}', so the suggestion cannot be addressed to the field and nothing was saved." };
            }

            // Resolved only after the target and field have passed every check; its Version
            // becomes the stored MainItemVersion.
            var mainItem = SuggestedEdits.SuggestedEditIdentity.Resolve(args.MainItemStore, mainItemId, args.MainItemLanguage, args.MainItemVersion);
            if (mainItem == null)
            {
                return new ToolCallResult { Error = "Main item not found" };
            }

            if (!HasSuggestionAccess(mainItem, context, user, ContentAccessRight.Read) ||
                !HasSuggestionAccess(item, context, user, ContentAccessRight.Read))
            {
                return new ToolCallResult { Error = "Access denied." };
            }

            // user may be null on this route; the verified person's account name then fills in for
            // Author and UpdatedBy.
            var username = user?.Name ?? person.UserName;

            // The person's own account display name, or the local part of the account name.
            var authorDisplayName = user?.FullName ?? (username is null ? null : AccountNames.LocalName(username));
            // One timestamp for Created and Updated, so a new suggestion shows both as equal.
            var now = DateTime.Now;

            // Differs from the direct route: ItemId comes from the resolved row, and NewValue is
            // the raw canonical value.
            var suggestion = new Ixrovik.SuggestedEdits.SuggestedEdit
            {
                MainItemId = mainItemId,
                MainItemStore = args.MainItemStore,
                TargetStore = item.StoreId,
                MainItemVersion = mainItem.Version,
                MainItemLanguage = args.MainItemLanguage,
                ItemId = item.ItemId,
                ItemLanguage = item.Locale,
                ItemVersion = item.Version,
                FieldId = fieldId,
                Author = username,
                AuthorDisplayName = context.Agent.ProfileName + "(executed by " + authorDisplayName + ")",
                Created = now,
                Updated = now,
                Status = "pending",
                Type = "FieldValue",
                OldValue = field.CanonicalValue,
                NewValue = args.Value,
                Id = Guid.NewGuid(),
                UpdatedBy = username
            };

            // Reported the same way as on the direct route when the creator returns false.
            if (!await _create(mainItem, suggestion))
            {
                return new ToolCallResult { Error = "A suggestion with this id already exists" };
            }

            return new ToolCallResult { Message = "Suggestion created: " + suggestion.Id.ToString() };
        }

        /// <summary>
        /// Either the filling item's id with a null refusal, or Guid.Empty with refusal text ending
        /// in NothingSaved.
        /// </summary>
        private readonly record struct ComponentItem(Guid ItemId, string Refusal);

        // The item that fills the named component on the main page, refused where it is not
        // the item, language and version this call names.
        private static async Task<ComponentItem> ComponentItemOf(EditFieldFunctionArgs args, Guid mainItemId, Guid namedItemId)
        {
            // The component is looked up by componentId on the main page's read backend, at the
            // main page's language and version.
            var source = await ContractGuardReads.ComponentDataSourceAsync(
                ContractAgentReads.ReadBackend(args.MainItemStore),
                args.MainItemStore, mainItemId, args.MainItemLanguage, args.MainItemVersion,
                args.ComponentId);
            // A refusal from the lookup is passed through with NothingSaved appended.
            if (source.Refusal != null) { return new ComponentItem(Guid.Empty, source.Refusal + NothingSaved); }

            var filler = source.DataSource;
            var editorBackend = ContractAgentReads.ReadBackend(args.Store);
            // The store and language must match exactly, a named item must be the filler, and a
            // pinned source must match the requested version; a moving source skips the version
            // test. Example: a pinned source persisted at version 3 refuses a call naming version
            // 2.
            if (!string.Equals(filler.StoreId, args.Store, StringComparison.Ordinal) ||
                !string.Equals(filler.Locale, args.Language, StringComparison.Ordinal) ||
                (namedItemId != Guid.Empty && filler.ItemId != namedItemId) ||
                (!filler.IsMoving && !PinnedVersionIs(editorBackend, filler, args.Version)))
            {
                // Shows "(none)" when no item was named; ids use the hyphenated D format and the
                // version uses the invariant culture.
                return new ComponentItem(Guid.Empty, $"The component '{args.ComponentId}' on the main page reads the item {filler.ItemId:D} of the content store '{filler.StoreId}' ({filler.Locale}), not the item {(namedItemId == Guid.Empty ? "(none)" : namedItemId.ToString("D"))} of '{args.Store}' ({args.Language}, version {args.Version?.ToString(System.Globalization.CultureInfo.InvariantCulture)}) this call names.{NothingSaved}");
            }

            return new ComponentItem(filler.ItemId, null);
        }

        // The version the component pins is the exact version this call edits: suggesting
        // on another version of the page's data source would change content the page does
        // not render, and say it changed what the page shows.
        private static bool PinnedVersionIs(ContentBackend backend, ContentRef dataSource, int? version)
        {
            // Without a backend or a requested version nothing can be compared, so the version
            // counts as different and the call is refused.
            if (backend is null || version is null) { return false; }

            // The reference's version is mapped through the backend's PersistedVersionOf before
            // comparing; any failure counts as a mismatch.
            try { return backend.Editable.PersistedVersionOf(dataSource.Version) == version.Value; }
            catch (Exception) { return false; }
        }

        // Whether the call addresses its item through a component on the main page: when it
        // names no item at all, names only a component, or names a component and an item
        // that are not the same one.
        private static bool IsComponentTarget(EditFieldFunctionArgs args)
        {
            // No componentId: component route only when itemId is also blank. componentId without
            // itemId: component route. Both given: component route unless both parse to the same
            // GUID, so one GUID written with and without braces counts as the same.
            if (string.IsNullOrWhiteSpace(args.ComponentId)) { return string.IsNullOrWhiteSpace(args.ItemId); }
            if (string.IsNullOrWhiteSpace(args.ItemId)) { return true; }

            return !(Guid.TryParse(args.ItemId.Trim().Trim('{', '}'), out var itemId)
                     && Guid.TryParse(args.ComponentId.Trim().Trim('{', '}'), out var componentId)
                     && itemId == componentId);
        }

        // The verified account behind the running turn; no account is no person at all.
        private static ActingSubject PersonOf(AgentFunctionCallContext context, User user)
            => AgentToolExecutionIdentity.Resolve(context, user).AccountName is var account && !string.IsNullOrWhiteSpace(account)
                ? AgentAccess.NamedSubject(account)?.Acting()
                : null;

        // Whether the named store has recorded which account is making this suggestion, and
        // so can attribute it to that account before it is shown to anyone.
        private string AttributionRefusal(string store, ActingSubject person)
        {
            // Null means proceed: there are no extensions, the store has no attribution extension,
            // or the extension raised no objection. Only an exception becomes this method's own
            // refusal.
            try
            {
                return _extensions?.Of<IWriteAttributionExtension>(store)?.WriteRefusalFor(person);
            }
            catch (Exception)
            {
                return $"The content store '{store}' could not confirm the account this suggestion would be read as. Nothing was saved.";
            }
        }

        // One field of an opened item, read from the view already opened: by exact name,
        // then by the one field whose name matches in any case, then by id.
        private static FieldValue FieldNamed(EditingView view, string requested)
        {
            // A blank request matches nothing; otherwise the trimmed text is tried as a name
            // first.
            if (string.IsNullOrWhiteSpace(requested)) { return null; }

            var name = requested.Trim();
            var exact = view.Fields.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.Ordinal));
            if (exact != null) { return exact; }

            // A case-insensitive match is taken only when exactly one field matches; two fields
            // differing only in case fall through to the id lookup.
            var matches = view.Fields.Where(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1) { return matches[0]; }

            // Braces are stripped only for the id form; text that is neither a matching name nor a
            // GUID gives null.
            return Guid.TryParse(name.Trim('{', '}'), out var fieldId) ? view.Field(fieldId) : null;
        }

        /// <summary>
        /// Whether the account running the turn holds the given right on the item.
        /// </summary>
        private bool HasSuggestionAccess(ContractRow item, AgentFunctionCallContext context, User user, ContentAccessRight right)
        {
            // A missing row or a row without a store id is denied before any identity is resolved.
            if (item == null || string.IsNullOrWhiteSpace(item.StoreId)) { return false; }
            var identity = AgentToolExecutionIdentity.Resolve(context, user);
            // The right is checked for the resolved row's exact store, item, locale and version,
            // as the account the turn resolves to.
            return AgentAccess.MayAs(right, item.StoreId, item.ItemId, item.Locale, item.Version, identity.AccountName, refuseAnonymous: true);
        }

        private static FieldValue ResolveField(string storeId, Guid itemId, string fieldIdentifier, string languageName, int? version)
        {
            if (string.IsNullOrWhiteSpace(fieldIdentifier)) { return null; }

            // Surrounding whitespace and braces are stripped only to test for a GUID, which
            // selects the field by id.
            var trimmed = fieldIdentifier.Trim().Trim('{', '}');
            if (Guid.TryParse(trimmed, out var fieldId))
            {
                return ContractAgentReads.FieldById(storeId, itemId, languageName, version, fieldId);
            }

            // A non-GUID identifier is passed to FieldOf exactly as given, untrimmed.
            return ContractAgentReads.FieldOf(storeId, itemId, languageName, version, fieldIdentifier);
        }

        /// <summary>
        /// Typed form of the tool's arguments, filled by ParseFunctionArgs in both GetApprovalInfo
        /// and ExecuteAsync.
        /// </summary>
        public class EditFieldFunctionArgs
        {
            public string ItemId { get; set; }

            public string Store { get; set; }

            public string MainItemStore { get; set; }

            public string ComponentId { get; set; }

            public string Field { get; set; }

            public string Value { get; set; }

            public string Language { get; set; }

            /// <summary>
            /// Nullable so that a missing target version can be told apart from version 0 and
            /// refused.
            /// </summary>
            public int? Version { get; set; }

            public string MainItemId { get; set; }

            public string MainItemLanguage { get; set; }

            /// <summary>
            /// A plain int, so a main version missing from the JSON stays 0 and passes the
            /// nonnegative check.
            /// </summary>
            public int MainItemVersion { get; set; }
        }
    }
}
