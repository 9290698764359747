/*
 * Implements the agent tool "edit-fields", which writes one or more field values of one exact item
 * or component datasource and decides whether a person must approve the call first. ExecuteAsync
 * parses the arguments and then picks a route. A store with a field-edit preparation extension is
 * written through that extension, with each field optionally routed through the store's canonical
 * editing view. A store without one is written through its contract by ExecuteOnContractAsync, or
 * refused. On both routes every entry is judged before anything is written, and ApplyAsync then
 * sends the planned saves in order, chaining each fenced save onto the revision the previous save
 * confirmed. GetApprovalInfo follows the same split to decide approval and attaches each field's
 * current and proposed values for review.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;
using Ixrovik.Agents.Allowances;
using Ixrovik.Agents.Execution;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Extensions.FieldEdit;
using Ixrovik.ComponentProviders;
using Ixrovik.FieldSerializers;
using Ixrovik.Markup;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Users;
using Ixrovik.Ai.Clients;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Holds only the content extensions, the operation dispatcher and a components provider factory.
/// Everything else a call needs lives in locals and is passed between the private helpers as
/// arguments.
/// </summary>
public class EditFieldsFunction : BaseAgentFunction
{
    /// <summary>
    /// Placeholders: {0} field name, {1} field kind, {2} store, {3} the expected spelling.
    /// CanonicalFieldRefusal passes an empty {3} when the kind has no spelling hint and trims the
    /// trailing space this leaves.
    /// </summary>
    internal const string NotCanonicalFormat = "The value for '{0}' is not spelled as a canonical {1} value, which is the spelling agent field edits on the content store '{2}' take. Nothing was written. {3}";
    internal const string NoRevisionRefusal = "The store does not offer this item for editing now, so it cannot be changed.";
    internal const string FieldIdentityMismatchFormat = "The field '{0}' names a different field in the store's editing view than in its field model, so nothing was written. Name the field by its ID instead.";
    /// <summary>
    /// Placeholders: component id, the datasource's id and locale, then the id, language and
    /// version the call named. ComponentTargetOf appends NothingWritten.
    /// </summary>
    internal const string ComponentDataSourceMismatchFormat = "The component '{0}' on the page reads the item {1} ({2}), not the item {3} ({4}, version {5}) this call names.";
    internal const string ComponentPageUnknownFormat = "The page {0} ({1}, version {2}) of the component is not an exact item of the content store '{3}'.";
    /// <summary>
    /// Starts with a space so it can be appended directly to a sentence that already ends in a full
    /// stop.
    /// </summary>
    internal const string NothingWritten = " Nothing was written.";
    /// <summary>
    /// Used by ExecuteOnContractAsync when PersonOf resolves no acting subject; {0} is the store.
    /// </summary>
    internal const string UnknownPersonRefusalFormat = "Agent field edits on the content store '{0}' are written as the person who started the agent, and this call has no verified person to act as.";
    internal const string NoFieldKeyRefusalFormat = "The content store '{0}' issues no field key for '{1}', so the agent cannot lock the field and nothing was written.";
    internal const string NotAvailableFormat = "Agent field edits are not available for the content store '{0}'.";
    internal const string ListedTwiceError = "listed more than once";
    /// <summary>
    /// ApplyAsync formats this with the field whose save confirmed no new revision, and records it
    /// as the failure of every later fenced save in the same call.
    /// </summary>
    internal const string ChainEndedFormat = "the save of '{0}' did not confirm the item's new state, so this field was not written; read the item again and edit it";
    /// <summary>
    /// May be null. The constructor falls back to the service locator, and every use goes through a
    /// null-conditional call, so a missing extension set reads as "no extension".
    /// </summary>
    private readonly IContentExtensions _extensions;
    /// <summary>
    /// Performs the actual field saves. It is never null after construction, because the internal
    /// constructor builds an EditFieldOperationDispatcher when none is passed.
    /// </summary>
    private readonly IEditFieldOperationDispatcher _dispatcher;
    /// <summary>
    /// Set only by the public constructor. Read through ComponentsProviders, which falls back to
    /// the service locator when it is null.
    /// </summary>
    private readonly ComponentsProviderFactory _componentsProviderFactory;

    /// <summary>
    /// Returns the store's backend together with its editing view of the exact item, or null when
    /// the item must go entirely through the old path. Null covers four cases: the store saves
    /// unfenced, its backend cannot be resolved or does not save through its contract, no editing
    /// view answers, or the view does not save on contract. Any exception during these reads also
    /// yields null.
    /// </summary>
    private async Task<CanonicalTarget> CanonicalViewOf(EditFieldsArgumentsContract.Arguments args)
    {
        // Unfenced stores never use the canonical route, so every later check in ExecuteAsync
        // treats their fields as old-path fields.
        if (UnfencedAgentSave.StoreSavesUnfenced(_extensions, args.Store))
        {
            return null;
        }

        // A store that cannot be resolved, or does not save through its contract, leaves every field to the old path.
        ContentBackend backend;
        try
        {
            backend = ContractAgentReads.Stores?.Resolve(args.Store);
        }
        catch (Exception)
        {
            return null;
        }

        if (backend is null || !ContractEditingRoute.Decide(backend, ContentOperation.Save).IsContract)
        {
            return null;
        }

        // No editing view for the exact item: the old path handles it.
        AgentEditingView answer;
        try
        {
            // The same read that ExecuteOnContractAsync makes. Here a throw only downgrades the
            // whole call to the old path instead of failing it.
            answer = await ContractAgentReads.EditingViewOf(args.Store, args.ItemId, args.Language, args.Version);
        }
        catch (Exception)
        {
            return null;
        }

        // The view alone is not enough: the answer must also say it saves on contract, otherwise
        // writing through the view would bypass the store's save route.
        return answer?.View is null || !answer.SavesOnContract ? null : new CanonicalTarget(backend, answer.View);
    }

    /// <summary>
    /// Decides one entry's route against the canonical target. The entry stays on the old path when
    /// there is no target, when the name matches no field, when the field has no FieldId, or when
    /// the backend's save route for that field kind is not the contract. For example, a rich-text
    /// field whose kind the backend does not route to the contract goes Old, while its text-field
    /// sibling on the same item may go canonical.
    /// </summary>
    private static CanonicalRoute RouteFor(CanonicalTarget target, string requested)
    {
        if (target is null)
        {
            return CanonicalRoute.Old;
        }

        var field = ListedField(target.View, requested);
        return field?.FieldId is null || !ContractEditingRoute.Decide(target.Backend, ContentOperation.Save, [field.Kind]).IsContract
            ? CanonicalRoute.Old
            : new CanonicalRoute(target.View, field);
    }

    /// <summary>
    /// Looks a name up in the canonical view. An exact ordinal match wins first, then a
    /// case-insensitive match only if exactly one field matches, then the name read as a field id.
    /// </summary>
    private static FieldValue ListedField(EditingView view, string requested)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            return null;
        }

        var name = requested.Trim();
        var exact = view.Fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.Ordinal));
        if (exact is not null)
        {
            return exact;
        }

        // If two fields differ only in case, the count is 2. Neither is chosen, and the name falls
        // through to the id lookup, which fails for an ordinary name.
        var matches = view.Fields.Where(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1)
        {
            return matches[0];
        }

        // The name a user reads is only one way to address a field; the ID is the other, tried last.
        return Guid.TryParse(name, out var fieldId) && fieldId != Guid.Empty ? view.Field(fieldId) : null;
    }

    /// <summary>
    /// Item-level refusal for the canonical route. It returns null when there is no canonical
    /// target, the store's read-only reason when the item cannot be edited, and NoRevisionRefusal
    /// when the view carries no revision to fence against.
    /// </summary>
    private static string CanonicalItemRefusal(CanonicalTarget target)
    {
        var view = target?.View;
        if (view is null)
        {
            return null;
        }

        if (!view.CanEdit)
        {
            return view.ReadOnlyReason;
        }

        return view.Revision is null ? NoRevisionRefusal : null;
    }

    /// <summary>
    /// Judges one canonical entry. The caller has already converted accepted alternative spellings,
    /// so a value still not canonical for the field kind is refused with the expected spelling.
    /// Only after that is the field's own writability checked.
    /// </summary>
    private static string CanonicalFieldRefusal(CanonicalRoute route, string store, string value)
    {
        var field = route.Field;
        if (!CanonicalFieldValues.IsCanonical(field.Kind, value))
        {
            var spelling = AgentCanonicalSpelling.For(field.Kind);
            return string.Format(NotCanonicalFormat, field.Name, field.Kind, store, spelling ?? string.Empty).TrimEnd();
        }

        return field.CanWrite ? null : "The field '" + field.Name + "' cannot be edited: " + field.ReadOnlyReason;
    }

    /// <summary>
    /// Builds the fenced operation for a canonical entry. FieldId is dereferenced without a check
    /// because RouteFor only yields a canonical route for a field whose FieldId is set. The item id
    /// comes from the resolved target, not from the arguments.
    /// </summary>
    private static EditFieldOperation CanonicalOperation(string id, ContentItemDescriptor target, CanonicalRoute route, string value, EditFieldsArgumentsContract.Arguments args, AgentItemExpectation expectation, Operations.User user, AgentFunctionCallContext context)
    {
        var field = route.Field;
        return new EditFieldOperation
        {
            Id = id,
            FieldId = field.FieldId!.Value,
            FieldName = field.Name,
            ValueKind = field.Kind.ToString(),
            ItemId = target.Id,
            Type = "edit-field",
            User = user,
            Value = value,
            ExpectedCoordinate = args.ToItemCoordinate(),
            ExpectedRevision = expectation.Revision,

            // The value the read answered, so a concurrent change shows as a conflict instead of being overwritten.
            BaseValueHash = expectation.Bases.Of(field.Name, field.FieldId),
            ToolCallId = context?.CurrentToolCall?.ToolCallId
        };
    }

    /// <summary>
    /// Review detail for a canonical entry: the field's current canonical value beside the proposed
    /// value, converted the same way ExecuteAsync converts it before writing.
    /// </summary>
    private static EditFieldsApprovalFieldDetails CanonicalApprovalField(CanonicalRoute route, string proposed) => ApprovalField(route.Field.Name, route.Field.CanonicalValue, AgentCanonicalSpelling.Input(route.Field.Kind, proposed));

    /// <summary>
    /// True only for a non-blank store whose backend resolves and whose save route is the contract.
    /// A resolver that throws counts as false, which leads callers to the "not available" answer.
    /// </summary>
    private static bool SavesOnContract(string store)
    {
        if (string.IsNullOrWhiteSpace(store))
        {
            return false;
        }

        ContentBackend backend;
        try
        {
            backend = ContractAgentReads.Stores?.Resolve(store);
        }
        catch (Exception)
        {
            return false;
        }

        return backend is not null && ContractEditingRoute.Decide(backend, ContentOperation.Save).IsContract;
    }

    /// <summary>
    /// The acting subject is looked up by the account name resolved from the call context and user.
    /// A blank name, or a name AgentAccess does not know, yields null, and both callers treat null
    /// as "no verified person".
    /// </summary>
    private static ActingSubject PersonOf(AgentFunctionCallContext context, Operations.User user)
    {
        var accountName = AgentToolExecutionIdentity.Resolve(context, user).AccountName;
        return string.IsNullOrWhiteSpace(accountName) ? null : AgentAccess.NamedSubject(accountName)?.Acting();
    }

    /// <summary>
    /// Contract-route write for stores without a preparation extension. In order, it checks the
    /// person, write attribution, the component's page access (for component targets), the editing
    /// view, the exact item row, read and write access, item editability, revision and read basis.
    /// It then plans every entry, refuses all of them if any is refused, checks whether the item
    /// moved since the read, and hands the plan to ApplyAsync.
    /// </summary>
    private async Task<ToolCallResult> ExecuteOnContractAsync(EditFieldsArgumentsContract.Arguments args, string callId, AgentFunctionCallContext context, Operations.User user)
    {
        var person = PersonOf(context, user);
        if (person is null)
        {
            return new ToolCallResult { Error = string.Format(UnknownPersonRefusalFormat, args.Store) };
        }

        // Every following read and write runs as this person; the finally block disposes the scope
        // on every return and on exceptions.
        var actingPerson = new ActingSubjectOverrideScope(person);
        try
        {
            var attributionRefusal = WriteAttributionRefusal(args.Store, person);
            if (attributionRefusal is not null)
            {
                return new ToolCallResult { Error = attributionRefusal };
            }

            AgentItemRow page = null;
            if (args.IsComponentTarget)
            {
                // Confirms that the component's datasource is the named item and that its page is
                // an exact item; any mismatch ends the call before the item itself is read.
                var component = await ComponentTargetOf(args);
                if (component.Refusal is not null)
                {
                    return new ToolCallResult { Error = component.Refusal };
                }

                page = component.Page;

                // The person reaches the component through its page, so the page must be readable to them.
                if (!HasExplicitItemAccess(page, context, user, ContentAccessRight.Read))
                {
                    return new ToolCallResult { Error = "Access denied" };
                }
            }

            var targetDisplay = args.ItemId.ToString();
            // An answer with no view carries the store's refusal, which is returned as it stands;
            // a null answer means the coordinate is unknown.
            var answer = await ContractAgentReads.EditingViewOf(args.Store, args.ItemId, args.Language, args.Version);
            if (answer is null)
            {
                return new ToolCallResult { Error = "Unknown exact edit target: " + targetDisplay };
            }

            if (answer.View is null)
            {
                return new ToolCallResult { Error = answer.Refusal };
            }

            var row = ContractAgentReads.ExactItem(args.Store, args.ItemId, args.Language, args.Version);
            if (row is null)
            {
                return new ToolCallResult { Error = "Unknown exact edit target: " + targetDisplay };
            }

            // Both rights are required on the edited item itself, in addition to the read right on
            // the page checked above for components.
            if (!HasExplicitItemAccess(row, context, user, ContentAccessRight.Read) || !HasExplicitItemAccess(row, context, user, ContentAccessRight.Write))
            {
                return new ToolCallResult { Error = "Access denied" };
            }

            var view = answer.View;

            // The item as a whole is not editable: answer with the store's reason.
            if (!view.CanEdit)
            {
                return new ToolCallResult { Error = view.ReadOnlyReason };
            }

            // The store offers no editing view for this item now: answer about that, not about a revision nothing has.
            if (view.Revision is null)
            {
                return new ToolCallResult { Error = NoRevisionRefusal };
            }

            // A read that recorded no basis for this item cannot be edited against: read it first.
            var expectation = AgentWriteBasis.Item(args.ToItemCoordinate());
            if (expectation is null)
            {
                return new ToolCallResult { Error = AgentWriteBasis.ReadFirst(row.Name) };
            }

            // Resolved again because the per-field route decision below needs the backend.
            var backend = ContractAgentReads.Stores?.Resolve(args.Store);
            var target = new ContentItemDescriptor(row.Id, row.Name, row.DisplayName, row.Path, row.StoreId, row.Locale, row.Version, Guid.Empty, row.TypeName, row.ParentId, row.HasChildren);
            // All operation ids in this call share this prefix, so each save of the batch can be
            // told apart and traced to the call.
            var callPrefix = CallPrefixOf(callId);
            var refused = new List<string>();
            var planned = new List<PlannedEdit>();
            // Deduplicates on the field's store name after lookup, so naming one field once by
            // name and once by id is caught as listed twice.
            var plannedNames = new HashSet<string>(StringComparer.Ordinal);

            // Every entry is judged before anything is written, so one refused entry writes nothing.
            for (var i = 0; i < args.Fields.Count; i++)
            {
                var entry = args.Fields[i];
                // Only one field lookup happens on this route; a name that resolves nowhere is
                // refused as unknown and not passed on.
                var field = FieldNamed(view, entry.Field);
                if (field is null)
                {
                    refused.Add(EditFieldsOutcome.EntryError(entry.Field, "Unknown field"));
                }
                else if (!plannedNames.Add(field.Name))
                {
                    refused.Add(EditFieldsOutcome.EntryError(entry.Field, ListedTwiceError));
                }
                else if (!field.CanWrite)
                {
                    refused.Add(EditFieldsOutcome.EntryError(entry.Field, "The field '" + field.Name + "' cannot be edited: " + field.ReadOnlyReason));
                }
                else if (!ContractEditingRoute.Decide(backend, ContentOperation.Save, [field.Kind]).IsContract)
                {
                    refused.Add(EditFieldsOutcome.EntryError(entry.Field, $"The field '{field.Name}' is a {field.Kind} field, which agent field edits do not write on this store."));
                }
                else
                {
                    // A field without a store key cannot be fenced or locked, so it is refused
                    // with NoFieldKeyRefusalFormat instead of being written by name.
                    var fieldId = field.FieldId ?? Guid.Empty;
                    if (fieldId == Guid.Empty)
                    {
                        refused.Add(EditFieldsOutcome.EntryError(entry.Field, string.Format(NoFieldKeyRefusalFormat, args.Store, field.Name)));
                    }
                    else
                    {
                        var operation = new EditFieldOperation
                        {
                            Id = OperationIdOf(callPrefix, i),
                            FieldId = fieldId,
                            FieldName = field.Name,
                            ValueKind = field.Kind.ToString(),
                            ItemId = args.ItemId,
                            Type = "edit-field",
                            User = user,
                            Value = entry.Value,
                            ExpectedCoordinate = args.ToItemCoordinate(),
                            ExpectedRevision = expectation.Revision,
                            BaseValueHash = expectation.Bases.Of(field.Name, field.FieldId),
                            ToolCallId = context?.CurrentToolCall?.ToolCallId
                        };

                        // The wire's own judgement of the built operation against the field, made
                        // before anything is saved; its refusal text becomes the entry's error.
                        var wireRefusal = CanonicalFieldWire.Refusal(operation, field);
                        if (wireRefusal is not null)
                        {
                            refused.Add(EditFieldsOutcome.EntryError(entry.Field, wireRefusal));
                        }
                        else
                        {
                            // The main-item lookup is deferred to dispatch time and points at the
                            // page for a component write, and at the item row otherwise.
                            planned.Add(new PlannedEdit(field.Name, operation, target, fieldId, () => (page ?? row).ToItemDescriptor()));
                        }
                    }
                }
            }

            if (refused.Count > 0)
            {
                return new ToolCallResult { Error = EditFieldsOutcome.Refused(refused) };
            }

            // The values passed are the entries as given, because this route does no spelling
            // conversion; the field is looked up again by the planned name.
            var movedRefusal = MovedItemRefusal(view, expectation, row.Name, planned.Select(edit => (view.Field(edit.FieldName), edit.Operation.Value)));
            if (movedRefusal is not null)
            {
                return new ToolCallResult { Error = movedRefusal };
            }

            // Reached only when no entry was refused, so ApplyAsync always receives the full plan.
            return await ApplyAsync(planned, context, args.ToItemCoordinate(), row.Name);
        }
        finally
        {
            actingPerson?.Dispose();
        }
    }

    /// <summary>
    /// The message for editing as this person, or <c>null</c> when the store's attribution extension says it is
    /// permitted. An extension that cannot answer is not permission.
    /// </summary>
    private string WriteAttributionRefusal(string store, ActingSubject person)
    {
        try
        {
            // A missing extension set, or a store without an attribution extension, yields null,
            // which callers read as permission.
            return _extensions?.Of<IWriteAttributionExtension>(store)?.WriteRefusalFor(person);
        }
        catch (Exception)
        {
            return "The content store '" + store + "' could not confirm the account this write would be attributed to. Nothing was written.";
        }
    }

    /// <summary>
    /// Used only for supervised approval of a call that names a plain item. It walks the components
    /// selected in the page the editor has loaded, keeps those on the call's store with a parseable
    /// page id, and rewrites the call as a component target for each one. The first rewrite whose
    /// datasource and page check out is returned with its target; otherwise it returns null.
    /// </summary>
    private static async Task<(EditFieldsArgumentsContract.Arguments Arguments, ComponentTarget Target)?> SelectedComponentOfContentAsync(EditFieldsArgumentsContract.Arguments args, AgentFunctionCallContext context)
    {
        var editor = context?.Agent?.Context?.EditorContext?.CurrentlyViewing;
        
        // A call that already names a component, an editor without a loaded page, or an editor
        // without selected components gives nothing to try.
        if (args is null || args.IsComponentTarget || editor?.Components is null || editor.HasPageLoaded != true)
        {
            return null;
        }

        foreach (var selected in editor.Components)
        {
            var page = selected?.PageItem;
            if (page is null || string.IsNullOrWhiteSpace(selected.ComponentId)
                || !Guid.TryParse(page.Id, out var pageId)
                || !string.Equals(page.Database, args.Store, StringComparison.Ordinal))
            {
                continue;
            }

            // Copies the item coordinate and fields unchanged and adds only the page coordinate
            // and component id of the selection.
            var asComponent = new EditFieldsArgumentsContract.Arguments
            {
                CoordinateVersion = args.CoordinateVersion,
                Store = args.Store,
                ItemId = args.ItemId,
                Language = args.Language,
                Version = args.Version,
                Fields = args.Fields,
                PageItemId = pageId,
                PageLanguage = page.Language,
                PageVersion = page.Version,
                ComponentId = selected.ComponentId
            };

            var target = await ComponentTargetOf(asComponent).ConfigureAwait(false);
            // A refusal only means this selection's datasource is not the named item, so the loop
            // moves on to the next selection.
            if (target.Refusal is null && target.Page is not null)
            {
                return (asComponent, target);
            }
        }

        return null;
    }

    /// <summary>
    /// The exact page item a component coordinate belongs to, or the reason it belongs to nothing this call may write:
    /// the component's datasource must be the item the call names, and the page must be an exact item of the store.
    /// </summary>
    private static async Task<ComponentTarget> ComponentTargetOf(EditFieldsArgumentsContract.Arguments args)
    {
        var backend = ContractAgentReads.ReadBackend(args.Store);

        // A missing page version is passed on as -1, and the same substitution is used for the
        // page lookup and the refusal text below.
        var source = await ContractGuardReads.ComponentDataSourceAsync(backend, args.Store, args.PageItemId, args.PageLanguage, args.PageVersion ?? -1, args.ComponentId);
        if (source.Refusal is not null)
        {
            return new ComponentTarget(null, source.Refusal + NothingWritten);
        }

        var dataSource = source.DataSource;
        // Only reached without a refusal, so dataSource is the store's answer for this component
        // and is compared field by field with the call.
        if (!IsTheNamedItem(backend, dataSource, args))
        {
            return new ComponentTarget(null, string.Format(ComponentDataSourceMismatchFormat, args.ComponentId, dataSource.ItemId.ToString("D"), dataSource.Locale, args.ItemId.ToString("D"), args.Language, args.Version.ToString(CultureInfo.InvariantCulture)) + NothingWritten);
        }

        // The page must itself be an exact item of the store; the component alone is not enough.
        var page = ContractAgentReads.ExactItem(args.Store, args.PageItemId, args.PageLanguage, args.PageVersion ?? -1);
        if (page is null)
        {
            return new ComponentTarget(null, string.Format(ComponentPageUnknownFormat, args.PageItemId.ToString("D"), args.PageLanguage, (args.PageVersion ?? -1).ToString(CultureInfo.InvariantCulture), args.Store) + NothingWritten);
        }

        return new ComponentTarget(page, null);
    }

    /// <summary>
    /// Whether a component's datasource is the exact item the call named: the same identity, store and locale, and the
    /// same persisted version unless the datasource is moving, which answers no version at all.
    /// </summary>
    private static bool IsTheNamedItem(ContentBackend backend, ContentRef dataSource, EditFieldsArgumentsContract.Arguments args)
    {
        if (dataSource is null
            || dataSource.ItemId != args.ItemId
            || !string.Equals(dataSource.StoreId, args.Store, StringComparison.Ordinal)
            || !string.Equals(dataSource.Locale, args.Language, StringComparison.Ordinal))
        {
            return false;
        }

        if (dataSource.IsMoving)
        {
            return true;
        }

        try
        {
            // The datasource's version is mapped to its persisted version before comparing, and a
            // backend that cannot map it makes the datasource not the named item.
            return backend.Editable.PersistedVersionOf(dataSource.Version) == args.Version;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns whether the named datasource is owned by the given page and, when the reference
    /// answer is not current, the time it is current as of. A missing page, a failed read or no
    /// answer all give (false, null).
    /// </summary>
    private static async Task<(bool OwnedByPage, DateTimeOffset? ReferencesAsOf)> IsOwnedByPageAsync(EditFieldsArgumentsContract.Arguments args, AgentItemRow page, AgentItemRow item)
    {
        if (page is null)
        {
            return (false, null);
        }

        AgentLinkAnswer answer;
        try
        {
            answer = await ContractAgentReads.ReferrersOfAsync(args.Store, args.ItemId, args.Language, args.Version, 2)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            return (false, null);
        }

        if (answer is null)
        {
            return (false, null);
        }

        // Owned only when every reference to the datasource comes from this page, and the answer is whole: either it lists
        // every reference itself, or it was read to its end and the datasource states the page as its owner.
        var owned = answer.Rows.All(link => link.Id == page.Id && string.Equals(link.Store, page.StoreId, StringComparison.Ordinal))
            && (answer.ListsEveryReference ? answer.Rows.Count > 0 : answer.IsReadToItsEnd && IsStatedOwner(page, item));

        // Null when the references are current, so ReferencesAsOfSentence then adds nothing to the
        // approval summary.
        DateTimeOffset? referencesAsOf = answer.IsCurrent ? null : answer.AsOf;
        return (owned, referencesAsOf);
    }

    /// <summary>
    /// Whether a datasource's own stub names the page as its owner. A stub that cannot be read makes no claim.
    /// </summary>
    private static bool IsStatedOwner(AgentItemRow page, AgentItemRow item)
    {
        if (item is null)
        {
            return false;
        }

        try
        {
            var owner = item.Stub.Owner;
            // The owner must match both the page id and its store; matching the id alone is not
            // enough.
            return owner is not null && owner.ItemId == page.Id && string.Equals(owner.StoreId, page.StoreId, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a lagging reference time into a sentence in UTC with the "yyyy-MM-dd HH:mm:ss" pattern
    /// and the invariant culture. With no lag it returns the empty string, which leaves the
    /// approval summary unchanged.
    /// </summary>
    internal static string ReferencesAsOfSentence(DateTimeOffset? laggingAsOf) => laggingAsOf is DateTimeOffset asOf
        ? " References as of " + asOf.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC."
        : string.Empty;

    /// <summary>
    /// Whether the user has selected this exact component. The selector yields the item only for a
    /// selection on the same page id, store, page language and page version, with a component id
    /// ContractGuardReads counts as the same. SelectedComponentEditScope.IsAllowed makes the final
    /// decision from the yielded items.
    /// </summary>
    private static bool IsSelectedComponent(AgentFunctionCallContext context, EditFieldsArgumentsContract.Arguments args, AgentItemRow item)
    {
        if (item is null || context?.Agent?.Context is null)
        {
            return false;
        }

        var target = item.ToItemDescriptor();
        return SelectedComponentEditScope.IsAllowed(context.Agent.Context, target, selected =>
        {
            if (selected?.PageItem is not null
                && Guid.TryParse(selected.PageItem.Id, out var pageId)
                && pageId == args.PageItemId
                && string.Equals(selected.PageItem.Database, args.Store, StringComparison.Ordinal)
                && string.Equals(selected.PageItem.Language, args.PageLanguage, StringComparison.Ordinal)
                && selected.PageItem.Version == args.PageVersion
                && ContractGuardReads.SameComponentId(selected.ComponentId, args.ComponentId))
            {
                return [target];
            }

            return null;
        });
    }

    /// <summary>
    /// Field lookup used by the contract route and its approval details. Unlike ListedField it
    /// strips surrounding braces before reading an id.
    /// </summary>
    private static FieldValue FieldNamed(EditingView view, string requested)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            return null;
        }

        var name = requested.Trim();

        // The store's spelling first: it is the visible name, so it wins over anything else that could spell it the same way.
        var exact = view.Fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.Ordinal));
        if (exact is not null)
        {
            return exact;
        }

        // Then the name ignoring case, and only when it is one field: if two differ by nothing but case, neither can be picked for the other.
        var matches = view.Fields.Where(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1)
        {
            return matches[0];
        }

        // And the store's stable identity, in whatever spelling braces put around it, which are not part of the identity.
        return Guid.TryParse(name.Trim('{', '}'), out var id) ? view.Field(id) : null;
    }

    /// <summary>
    /// Approval for the contract route. There are four outcomes: no approval when the call would be
    /// refused anyway, approval for out-of-scope items, approval for out-of-scope or shared
    /// components in supervised mode, and approval for potentially executable values. A failure
    /// anywhere asks for approval in supervised mode and stays pending otherwise.
    /// </summary>
    private ApprovalInfo ContractApprovalInfo(EditFieldsArgumentsContract.Arguments args, AgentFunctionCallContext context)
    {
        var person = PersonOf(context, null);
        if (person is null)
        {
            // No verified person: the tool will refuse for the same reason, so nobody is asked to approve a change that can never happen.
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        try
        {
            // The checks below read as this person, matching what ExecuteOnContractAsync would
            // see; the using scope ends before the method returns.
            using (new ActingSubjectOverrideScope(person))
            {
                if (WriteAttributionRefusal(args.Store, person) is not null)
                {
                    // Editing here would be refused, so nobody is asked to approve that; the tool says what is missing.
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                }

                ComponentTarget component = null;
                if (args.IsComponentTarget)
                {
                    // GetApprovalInfo is synchronous, so the async component check is run on the
                    // thread pool and waited for.
                    component = Task.Run(() => ComponentTargetOf(args)).GetAwaiter().GetResult();
                    if (component.Refusal is not null)
                    {
                        // Editing here would be refused, so nobody is asked to approve that; the tool says why.
                        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                    }
                }
                else if (context?.IsSupervisedMode == true)
                {
                    var selected = Task.Run(() => SelectedComponentOfContentAsync(args, context)).GetAwaiter().GetResult();
                    if (selected is not null)
                    {
                        args = selected.Value.Arguments;
                        component = selected.Value.Target;
                    }
                }

                // The row may be null here; the summaries then carry no path, and the supervised
                // item branch treats a null row as out of scope.
                var row = ContractAgentReads.ExactItem(args.Store, args.ItemId, args.Language, args.Version);
                var pathSuffix = string.IsNullOrEmpty(row?.Path) ? string.Empty : " Item path: " + row.Path;

                var setFields = EditFieldsArgumentsContract.FormatFieldList(args.Fields.Select(entry => entry.Field).ToList());
                if (component is not null)
                {
                    // A component owned by its page is in scope when its page is, when it is selected or when the agent added it;
                    // a component the page does not own is shared and always asks.
                    if (context?.IsSupervisedMode == true)
                    {
                        var owned = Task.Run(() => IsOwnedByPageAsync(args, component.Page, row)).GetAwaiter().GetResult();
                        // Ownership alone is not scope: an owned component also needs its page in
                        // write scope, its own selection, or to have been added by the agent.
                        var inScope = owned.OwnedByPage && row is not null
                            && (IsInAgentWriteScope(context, component.Page, "edit") || IsSelectedComponent(context, args, row) || IsComponentCreatedByAgent(context, args.ComponentId, component.Page));
                        if (!inScope)
                        {
                            // The wording tells an owned component outside scope apart from a
                            // shared one, and both carry the reference-lag sentence when the
                            // references are not current.
                            var summary = owned.OwnedByPage ? $"This will edit {setFields} of a component that is outside the current editing scope.{pathSuffix}{ReferencesAsOfSentence(owned.ReferencesAsOf)}" : $"This will edit {setFields} of a shared component.{pathSuffix}{ReferencesAsOfSentence(owned.ReferencesAsOf)}";

                            return WithContractDetails(new ApprovalInfo { Status = ApprovalStatus.Required, Summary = summary, RiskLevel = "medium" }, args, row);
                        }
                    }
                }
                else if (context?.IsSupervisedMode == true)
                {
                    if (row is null || !IsInAgentWriteScope(context, row, "edit"))
                    {
                        return WithContractDetails(new ApprovalInfo { Status = ApprovalStatus.Required, Summary = $"This will edit {setFields} of an item that is outside the current editing scope.{pathSuffix}", RiskLevel = "medium" }, args, row);
                    }
                }

                // Checked even for in-scope targets and outside supervised mode, so executable
                // content always asks and is marked high risk.
                var potentiallyExecutableFields = args.Fields.Where(entry => ContainsExecutableCode(entry.Value)).Select(entry => entry.Field).ToList();
                if (potentiallyExecutableFields.Count > 0)
                {
                    return WithContractDetails(new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will set " + EditFieldsArgumentsContract.FormatFieldList(potentiallyExecutableFields) + " to a value that contains potentially executable code.", RiskLevel = "high" }, args, row);
                }
            }
        }
        catch
        {
            // The answer could not be produced; the tool validates again and says what is wrong.
            return context?.IsSupervisedMode == true
                ? new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will edit fields (arguments could not be validated)." }
                : new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Canonical edit-fields arguments could not be evaluated" };
        }

        // Reached when no rule above asks for approval.
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
    }

    // The review panel shows, per named field, the store's current canonical value beside the proposed one. Anything that
    // cannot be read leaves the approval without details.
    private static ApprovalInfo WithContractDetails(ApprovalInfo approval, EditFieldsArgumentsContract.Arguments args, AgentItemRow row)
    {
        try
        {
            if (row is null)
            {
                return approval;
            }

            // Another synchronous wait on an async read; a fresh view is read so the details show
            // the store's values at approval time.
            var view = Task.Run(() =>
                ContractAgentReads.EditingViewOf(args.Store, args.ItemId, args.Language, args.Version))
                .GetAwaiter()
                .GetResult();
            if (view?.View is null)
            {
                return approval;
            }

            var fields = new List<EditFieldsApprovalFieldDetails>();
            foreach (var entry in args.Fields)
            {
                // Entries whose names resolve to no field are left out of the details rather than
                // shown empty.
                var field = FieldNamed(view.View, entry.Field);
                if (field is not null)
                {
                    fields.Add(ApprovalField(field.Name, field.CanonicalValue, entry.Value));
                }
            }

            // With no resolvable field, the approval keeps whatever details it already had.
            if (fields.Count > 0)
            {
                approval.Details = new EditFieldsApprovalDetails
                {
                    ItemPath = row.Path,
                    CapturedAt = DateTime.UtcNow,
                    Fields = fields
                };
            }
        }
        catch
        {
            // Unreadable details must not change the approval decision.
        }

        return approval;
    }

    /// <summary>
    /// Falls back to the service locator each time it is read while no factory was injected; it may
    /// still be null, and IsNestedLocalComponent handles that.
    /// </summary>
    private ComponentsProviderFactory ComponentsProviders => _componentsProviderFactory ?? ServiceLocator.ServiceProvider?.GetService(typeof(ComponentsProviderFactory)) as ComponentsProviderFactory;

    /// <summary>
    /// Public construction always builds the default dispatcher from the edit service and gate,
    /// then keeps the injected components provider factory.
    /// </summary>
    public EditFieldsFunction(ITraceLog traceLog, Ixrovik.Operations.EditService editService, IOperationAllowanceStore allowanceStore = null, AgentOperationGate agentOperationGate = null, IContentExtensions extensions = null, ComponentsProviderFactory componentsProviderFactory = null)
        : this(traceLog, editService, allowanceStore, agentOperationGate, extensions, dispatcher: null)
    {
        _componentsProviderFactory = componentsProviderFactory;
    }

    /// <summary>
    /// The dispatcher can be supplied here; passing null gives the same default dispatcher as the
    /// public constructor.
    /// </summary>
    internal EditFieldsFunction(ITraceLog traceLog, Ixrovik.Operations.EditService editService, IOperationAllowanceStore allowanceStore, AgentOperationGate agentOperationGate, IContentExtensions extensions, IEditFieldOperationDispatcher dispatcher)
        : base(traceLog, allowanceStore)
    {
        _extensions = extensions ?? ServiceLocator.ServiceProvider?.GetService(typeof(IContentExtensions)) as IContentExtensions;
        _dispatcher = dispatcher ?? new EditFieldOperationDispatcher(editService, agentOperationGate);
    }

    /// <summary>
    /// A blank store never has a preparation extension, so such a call goes to the contract check,
    /// which also rejects a blank store.
    /// </summary>
    private IFieldEditPreparationExtension PreparationOf(EditFieldsArgumentsContract.Arguments args) => string.IsNullOrWhiteSpace(args?.Store) ? null : _extensions?.Of<IFieldEditPreparationExtension>(args.Store);

    public override string FunctionName => "edit-fields";

    public override string Description => "Change the values of one or more fields of one item (a page, or a component's datasource) at its exact coordinate. Put every field you change on the same item into a single call; each field is saved and undone on its own.";

    public override string DefaultFolderName => "Content";

    /// <summary>
    /// Execution waits for the complete arguments, and ExecuteAsync also returns null for
    /// incomplete ones.
    /// </summary>
    public override bool AllowStreamingExecution => false;

    /// <summary>
    /// The schema the model fills in. The page coordinate and componentId are not in the required
    /// list and are given only for a component target. valueDescription spells out the canonical
    /// value format per field kind that CanonicalFieldRefusal enforces.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        const string valueDescription =
            "The new field value in the canonical spelling get-items and get-page-content show for the field (copy it and change it). Per field kind: "
            + "text and multi-line text as plain text; rich text as HTML without CDATA, a link to an item as href=\"ixrovik:entry/<store>/<id>\"; "
            + "a checkbox as true or false; an integer as digits (42) and a number with a dot (3.14); a date as ISO 8601 ending in Z for UTC "
            + "(2026-09-21T00:00:00Z); a reference as ixrovik:entry/<store>/<id> for another item and ixrovik:asset/<store>/<id> for a media item, where <store> is the exact store identity and <id> the target's id as that store's references spell it (the item GUID on a store whose references show GUIDs); " + "a reference list as a JSON array of references; a general link as a JSON object (for example {\"type\":\"external\",\"url\":\"https://example.com\",\"text\":\"Example\"} or {\"type\":\"entry\",\"reference\":\"ixrovik:entry/<store>/<id>\"}); " + "an image as {\"asset\":\"ixrovik:asset/<store>/<id>\"} with the asset reference copied exactly as a tool answered it (plus \"alt\" only where the field's own value carries one); a file as ixrovik:asset/<store>/<id>; " + "a name/value list as a JSON array of {\"key\":\"...\",\"value\":\"...\"} objects; JSON as the JSON text. An empty string clears the field. " + "A value in any other spelling (a bare GUID, 1/0, a store's own markup) is refused with the expected spelling and nothing is written. System fields (names starting with __) and field types without a canonical form take the value exactly as get-items shows it. A store that offers no agent field edits refuses the call.";

            return Task.FromResult(new GptFunctionParameters
            {
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter { type = "integer", description = "Required canonical coordinate marker. Always 1." },
                    ["store"] = new GptFunctionParameter { type = "string", description = "Required exact content store identity." },
                    ["itemId"] = new GptFunctionParameter { type = "string", description = "Required exact edited item/datasource GUID." },
                    ["pageId"] = new GptFunctionParameter { type = "string", description = "Exact owning page GUID for a component target." },
                    ["pageLanguage"] = new GptFunctionParameter { type = "string", description = "Exact owning page locale for a component target." },
                    ["pageVersion"] = new GptFunctionParameter { type = "integer", description = "Exact owning page version for a component target; independent of the datasource version." },
                    ["componentId"] = new GptFunctionParameter { type = "string", description = "Opaque component identity scoped to the exact page coordinate." },
                    ["language"] = new GptFunctionParameter { type = "string", description = "Required exact item locale (for example 'en')." },
                    ["version"] = new GptFunctionParameter { type = "integer", description = "Required exact version ordinal; 0 means Current for an unversioned store." },
                    ["fields"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Required. The fields to change on this item, each listed once. All of them are checked before any is written; one refused entry writes nothing.",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["field"] = new GptFunctionParameter { type = "string", description = "The name or ID of the field to update" },
                                ["value"] = new GptFunctionParameter { type = "string", description = valueDescription }
                            },
                            required = new List<string> { "field", "value" }
                        }
                    }
                },
                required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version", "fields" }
            });
    }

    // A batch's operations each need an id of their own; the call id is one per call, so operations differ by their place in
    // the batch.
    private static string OperationIdOf(string callPrefix, int index) => callPrefix + "-" + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Without a call id, a new GUID in "N" format (32 hex digits, no hyphens) serves as the prefix
    /// for this call only.
    /// </summary>
    private static string CallPrefixOf(string callId) => string.IsNullOrWhiteSpace(callId) ? Guid.NewGuid().ToString("N") : callId;

    /// <summary>
    /// Entry point for the tool. After parsing and the executable-content check, a store without a
    /// preparation extension goes to the contract route or is refused. Otherwise the target is
    /// resolved and its version, access and read basis are checked. Fields are then routed
    /// canonical or old, every entry is judged, and only a fully accepted plan is applied.
    /// </summary>
    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
    {
        if (!isComplete)
        {
            return null;
        }

        if (!EditFieldsArgumentsContract.TryParse(args, out var editArgs, out var errorMessage))
        {
            return new ToolCallResult { Error = errorMessage };
        }

        // One refusal of executable content for both routes.
        var blocked = ExecutableContentRefusal.For(context, editArgs.Fields.Select(entry => new KeyValuePair<string, string>(entry.Field, entry.Value)));
        if (blocked is not null)
        {
            return new ToolCallResult { Error = blocked };
        }

        var preparation = PreparationOf(editArgs);

        // A store supplies its own editing behaviour through its content extensions.
        if (preparation is null)
        {
            // Without one, only a store that saves through its contract takes agent edits; any other says so.
            return SavesOnContract(editArgs.Store)
                ? await ExecuteOnContractAsync(editArgs, callId, context, user)
                : new ToolCallResult { Error = string.Format(NotAvailableFormat, editArgs.Store) };
        }

        // Null when the coordinate is malformed, or when the extension's answer differs from the
        // call's exact store, id, language, version or page coordinate.
        var target = ResolveTarget(preparation, editArgs);
        var item = target?.Item;
        // Error texts name the component id for a component call, since that is what the caller
        // addressed.
        var itemDisplay = editArgs.IsComponentTarget ? editArgs.ComponentId : editArgs.ItemId.ToString();
        if (item is null)
        {
            return new ToolCallResult { Error = "Unknown exact edit target: " + itemDisplay };
        }

        // Version 0 skips the existence check; for a positive version the extension must list it
        // among the item's versions in this language.
        if (editArgs.Version > 0)
        {
            var versions = preparation.GetVersions(item);
            if (versions is null || versions.Count == 0)
            {
                return new ToolCallResult { Error = GetMissingLanguageVersionError(editArgs.Store, item.Id, editArgs.Language) };
            }

            if (!versions.Any(v => v == editArgs.Version))
            {
                var availableVersions = string.Join(", ", versions.Select(v => v.ToString()));
                // Lists every available version, so the caller can retry with one that exists.
                return new ToolCallResult { Error = $"Version {editArgs.Version} does not exist for item '{itemDisplay}' in language '{editArgs.Language}'. Available versions: {availableVersions}" };
            }
        }

        if (!HasExplicitItemAccess(item, context, user, ContentAccessRight.Read) || !HasExplicitItemAccess(item, context, user, ContentAccessRight.Write))
        {
            return new ToolCallResult { Error = "Access denied" };
        }

        var expectedCoordinate = editArgs.ToItemCoordinate();

        // A read that recorded no basis for this item cannot be edited against. Refused up front, so a call that cannot be
        // made leaves no partial work either.
        var expectation = AgentWriteBasis.Item(expectedCoordinate);
        if (expectation is null)
        {
            return new ToolCallResult { Error = AgentWriteBasis.ReadFirst(item.Name) };
        }

        // The read's revision must be the unfenced generation exactly when the store saves unfenced; otherwise the item is
        // read again rather than saved against the wrong basis.
        var storeUnfenced = UnfencedAgentSave.StoreSavesUnfenced(_extensions, editArgs.Store);
        var unfencedGeneration = string.Equals(expectation.Revision, "unfenced-save", StringComparison.Ordinal);
        if (unfencedGeneration != storeUnfenced)
        {
            return new ToolCallResult { Error = AgentWriteBasis.ChangedSinceRead(item.Name) };
        }

        // The store's canonical editing view, when it offers one; routing is decided per field against it.
        var canonicalView = await CanonicalViewOf(editArgs);

        // One route per entry, decided once: canonical fields go through the store's view, the rest through the old path.
        var routes = editArgs.Fields.Select(entry => RouteFor(canonicalView, entry.Field)).ToList();

        if (routes.Any(route => route.IsCanonical))
        {
            // Every refusal is judged before anything is written, so one refused entry writes nothing.
            var refusal = CanonicalItemRefusal(canonicalView);
            if (refusal is not null)
            {
                return new ToolCallResult { Error = refusal };
            }
        }

        if (canonicalView is not null)
        {
            // A change to the item since the read, judged against the whole field list before anything is saved.
            var movedRefusal = MovedItemRefusal(canonicalView.View, expectation, item.Name, editArgs.Fields.Select((entry, index) => (routes[index].IsCanonical ? routes[index].Field : null, routes[index].IsCanonical ? AgentCanonicalSpelling.Input(routes[index].Field.Kind, entry.Value) : entry.Value)));
            if (movedRefusal is not null)
            {
                return new ToolCallResult { Error = movedRefusal };
            }
        }

        var callPrefix = CallPrefixOf(callId);
        var refused = new List<string>();
        var planned = new List<PlannedEdit>();
        // Keyed by the field id the extension resolved, so two different names for one field are
        // caught even when their spellings differ.
        var plannedFields = new HashSet<Guid>();

        for (var index = 0; index < editArgs.Fields.Count; index++)
        {
            var entry = editArgs.Fields[index];
            var route = routes[index];
            var value = entry.Value;
            if (route.IsCanonical)
            {
                // Accepted alternative spellings are converted to the one canonical spelling the store takes.
                value = AgentCanonicalSpelling.Input(route.Field.Kind, entry.Value);
                var spelling = CanonicalFieldRefusal(route, editArgs.Store, value);
                if (spelling is not null)
                {
                    refused.Add(EditFieldsOutcome.EntryError(entry.Field, spelling));
                    continue;
                }
            }

            // Both routes prepare the value through the extension, so the extension's own field
            // resolution and validation apply to canonical entries too.
            var prepared = preparation.PrepareField(item, entry.Field, value, true, true);
            // A preparation that wants to wait for more input cannot be completed in a single
            // call, so it is refused like a failed one.
            if (prepared is null || prepared.DeferUntilComplete)
            {
                refused.Add(EditFieldsOutcome.EntryError(entry.Field, "the value could not be prepared"));
            }
            else if (!prepared.Success)
            {
                refused.Add(EditFieldsOutcome.EntryError(entry.Field, prepared.Error));
            }
            else if (route.IsCanonical && prepared.FieldId != route.Field.FieldId!.Value)
            {
                // The field the store's editing view named is not the field its own definition resolves the name to.
                refused.Add(EditFieldsOutcome.EntryError(entry.Field, string.Format(FieldIdentityMismatchFormat, entry.Field)));
            }
            else if (!plannedFields.Add(prepared.FieldId))
            {
                // Two names spelled alike, or the same field by name and by ID: either way the call would save the same field twice.
                refused.Add(EditFieldsOutcome.EntryError(entry.Field, ListedTwiceError));
            }
            else
            {
                var id = OperationIdOf(callPrefix, index);
                if (route.IsCanonical)
                {
                    // A canonical entry writes the canonical value with the view's field id, field
                    // name and kind, and its read-basis value hash.
                    var operation = CanonicalOperation(id, item, route, value, editArgs, expectation, user, context);

                    // The wire's own judgement of the value, before anything is saved.
                    var routeRefusal = CanonicalFieldWire.Refusal(operation, route.Field);
                    if (routeRefusal is not null)
                    {
                        refused.Add(EditFieldsOutcome.EntryError(entry.Field, routeRefusal));
                    }
                    else
                    {
                        // The extension finds the main item only when the dispatcher asks for it.
                        planned.Add(new PlannedEdit(
                            route.Field.Name, operation, item, route.Field.FieldId!.Value, () => preparation.GetMainItem(item)));
                    }
                }
                else
                {
                    // An old-path operation carries the prepared value and field id but no field
                    // name, value kind or base value hash.
                    var operation = new EditFieldOperation
                    {
                        Id = id,
                        FieldId = prepared.FieldId,
                        ItemId = item.Id,
                        Type = "edit-field",
                        User = user,
                        Value = prepared.NormalizedValue,
                        ExpectedCoordinate = expectedCoordinate,
                        ExpectedRevision = expectation.Revision,
                        ToolCallId = context?.CurrentToolCall?.ToolCallId
                    };
                    // Only old-path entries can reach this, since CanonicalViewOf gives no
                    // canonical view for an unfenced store.
                    if (storeUnfenced)
                    {
                        // The save goes out as an editor's save, carrying what this read answered.
                        UnfencedAgentSave.AsEditorSave(operation, expectedCoordinate, AgentToolExecutionIdentity.Resolve(context, user).AccountName);
                    }

                    // Falls back to the name the caller wrote when the extension names no field.
                    planned.Add(new PlannedEdit(prepared.FieldName ?? entry.Field, operation, item, prepared.FieldId, () => preparation.GetMainItem(item)));
                }
            }
        }

        // Every refused entry in one answer, and nothing was written.
        if (refused.Count > 0)
        {
            return new ToolCallResult { Error = EditFieldsOutcome.Refused(refused) };
        }

        // Reached only when every entry was accepted; the whole plan goes to ApplyAsync in the
        // argument order.
        return await ApplyAsync(planned, context, expectedCoordinate, item.Name);
    }

    // When the item's revision differs from the one the read saw, each field is judged against its read basis: a field with
    // no basis, or one changed by someone else since, refuses the edit before anything is written.
    private static string MovedItemRefusal(EditingView view, AgentItemExpectation expectation, string itemName, IEnumerable<(FieldValue Field, string Value)> fields)
    {
        if (view?.Revision is null || string.Equals(view.Revision.Value, expectation.Revision, StringComparison.Ordinal))
        {
            return null;
        }

        foreach (var (field, value) in fields)
        {
            var basis = field is null ? null : expectation.Bases.Of(field.Name, field.FieldId);
            if (basis is null)
            {
                return AgentWriteBasis.ChangedSinceRead(itemName);
            }

            // The judgement compares the field's current state and read basis with the value about
            // to be written, so a field whose state still matches its basis does not refuse.
            if (ConcurrentFieldEdit.Judge(field, basis, value) == ConcurrentFieldVerdict.ChangedByOthers)
            {
                return ConcurrentFieldEdit.ChangedByOthersRefusal(field.Name, itemName);
            }
        }

        return null;
    }

    // The planned saves in order, each fenced save expecting the revision the previous save confirmed. A save whose receipt
    // confirms no new revision ends the chain: the fenced saves after it are not written.
    private async Task<ToolCallResult> ApplyAsync(IReadOnlyList<PlannedEdit> edits, AgentFunctionCallContext context, ContentEditCoordinate coordinate, string itemName)
    {
        var outcome = new EditFieldsOutcome();
        // The revision the latest confirmed fenced save produced; it replaces the expected
        // revision of the next fenced save.
        string chained = null;
        // Once set, it stays set for the rest of the loop, so the remaining fenced saves are
        // recorded as failed without being dispatched.
        string chainEnded = null;
        foreach (var edit in edits)
        {
            // Only operations carrying an expected revision take part in the chain; others are
            // sent as they are, even after the chain has ended.
            var fenced = edit.Operation.ExpectedRevision is not null;
            if (fenced)
            {
                if (chainEnded is not null)
                {
                    outcome.Fail(edit.FieldName, chainEnded);
                    continue;
                }

                if (chained is not null)
                {
                    // For example, a plan of revision R1 edits: the first is sent expecting R1; if
                    // its receipt confirms R2, the second is sent expecting R2, not the stale R1.
                    edit.Operation.ExpectedRevision = chained;
                }
            }

            // Captured before dispatch, so the chaining step below can tell whether the save
            // really was fenced on the revision this loop expected.
            var fencedWith = edit.Operation.ExpectedRevision;
            ToolCallResult result;
            try
            {
                result = await _dispatcher.ExecuteAsync(edit.Operation, edit.Target, edit.FieldId, context, edit.GetMainItem);
            }
            catch (ContentRevisionConflictException exception)
            {
                TraceLog?.Warn<EditFieldsFunction>($"edit-fields could not write '{edit.FieldName}' on {edit.Target?.Id}: {exception.Message}");
                outcome.Fail(edit.FieldName, AgentWriteBasis.Words(exception, AgentWriteBasis.ChangedSinceRead(itemName)));
                continue;
            }
            catch (Exception exception)
            {
                TraceLog?.Error<EditFieldsFunction>($"edit-fields could not write '{edit.FieldName}' on {edit.Target?.Id}: {exception.Message}", exception);
                outcome.Fail(edit.FieldName, exception.Message);
                continue;
            }

            // A null result counts as a failure with its own text, so it is never mistaken for
            // success.
            var failure = result is null ? "The field save returned no result." : result.Error;
            if (!string.IsNullOrEmpty(failure))
            {
                TraceLog?.Warn<EditFieldsFunction>($"edit-fields could not write '{edit.FieldName}' on {edit.Target?.Id}: {failure}");
            }

            // Records success and failure alike; a null or empty failure marks the field as
            // written.
            outcome.Record(edit.FieldName, failure);
            if (string.IsNullOrEmpty(failure))
            {
                // The written value becomes the read basis, and the receipt's revision fences the next save of the call.
                AgentWriteBasis.Written(coordinate, edit.Operation, new[] { new AgentFieldRead(edit.FieldName, edit.FieldId, edit.Operation.Value) });
                if (fenced)
                {
                    var receipt = edit.Operation.ContentWriteReceipt;
                    if (receipt is not null && !receipt.Deleted && !string.IsNullOrWhiteSpace(receipt.Revision))
                    {
                        // The receipt's revision is trusted only when the save was fenced on
                        // fencedWith; otherwise the chain keeps fencedWith for the next save.
                        chained = string.Equals(AgentWriteBasis.FencedOn(edit.Operation), fencedWith, StringComparison.Ordinal) ? receipt.Revision : fencedWith;
                    }
                    else
                    {
                        // A receipt that is missing, reports a deletion, or carries a blank
                        // revision ends the chain.
                        chainEnded = string.Format(ChainEndedFormat, edit.FieldName);
                    }
                }
            }
        }

        var message = outcome.Message;
        return new ToolCallResult
        {
            Message = message,
            Error = outcome.Error,
            Json = message is null ? null : new JObject { ["message"] = message, ["next"] = "If the user's task still has a part that is not done (for example a section of the source without its own filled component), do that part next; answer the user only when everything asked is done." }.ToString(Formatting.None)
        };
    }

    /// <summary>
    /// Approval for the preparation-extension route, and the dispatcher to ContractApprovalInfo for
    /// contract stores. In supervised mode, a target outside the write scope needs approval, and so
    /// does a shared component. Any potentially executable value needs approval in every mode, and
    /// failures ask for approval when supervised and stay pending otherwise.
    /// </summary>
    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        if (!isComplete)
        {
            // Partial arguments keep the decision open instead of guessing a target.
            return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete canonical edit-fields arguments" };
        }

        if (!EditFieldsArgumentsContract.TryParse(args, out var functionArgs, out _))
        {
            return context?.IsSupervisedMode == true
                ? new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will edit fields, but its canonical exact-coordinate arguments could not be validated." }
                : new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Canonical edit-fields arguments are invalid" };
        }

        var preparation = PreparationOf(functionArgs);
        if (preparation is null)
        {
            // A store that takes no agent edits needs no approval: the call will be refused.
            if (!SavesOnContract(functionArgs.Store))
            {
                // A store with neither a preparation extension nor a contract save route will be
                // refused by ExecuteAsync.
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            return ContractApprovalInfo(functionArgs, context);
        }

        var summaryFieldList = EditFieldsArgumentsContract.FormatFieldList(functionArgs.Fields.Select(entry => entry.Field).ToList());
        try
        {
            var target = ResolveTarget(preparation, functionArgs);
            if (context?.IsSupervisedMode == true)
            {
                // Supervised editing is governed by the same check as the UI: the actual item and its scope.
                var inScope = target?.Item is not null && IsInAgentWriteScope(context, target.Item, "edit");
                if (target?.IsComponent == true)
                {
                    // A local component is in scope when its page is, when it is selected or when the agent added it; a shared
                    // component never is.
                    var instanceIsContent = !target.IsSharedComponent && ((target.PageItem is not null && IsInAgentWriteScope(context, target.PageItem, "edit")) || IsSelectedComponentFieldEdit(context, target, functionArgs) || IsAgentAddedComponent(context, target, functionArgs));
                    inScope = instanceIsContent;
                }

                if (!inScope)
                {
                    var pathSuffix = FormatApprovalPathSuffix(target);
                    var ownerKind = functionArgs.IsComponentTarget ? "a component" : "an item";
                    // A shared component gets its own wording; anything else outside scope is
                    // named as a component or an item, depending on the call.
                    var summary = target?.IsSharedComponent == true
                        ? "This will edit " + summaryFieldList + " of a shared component." + pathSuffix
                        : $"This will edit {summaryFieldList} of {ownerKind} that is outside the current editing scope.{pathSuffix}";

                    return AttachApprovalDetails(new ApprovalInfo { Status = ApprovalStatus.Required, Summary = summary, RiskLevel = "medium" }, preparation, functionArgs);
                }
            }

            // Runs for in-scope targets and outside supervised mode, so executable content is
            // always escalated to high risk.
            var potentiallyExecutableFields = functionArgs.Fields.Where(entry => ContainsExecutableCode(entry.Value)).Select(entry => entry.Field).ToList();
            if (potentiallyExecutableFields.Count > 0)
            {
                var summary = "This will set " + EditFieldsArgumentsContract.FormatFieldList(potentiallyExecutableFields) + " to a value that contains potentially executable code.";
                return AttachApprovalDetails(new ApprovalInfo { Status = ApprovalStatus.Required, Summary = summary, RiskLevel = "high" }, preparation, functionArgs);
            }
        }
        catch
        {
            // Unknown target, unavailable component data or preparation failure: require human review.
            return context?.IsSupervisedMode == true
                ? new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will edit fields (arguments could not be validated)." }
                : new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Canonical edit-fields arguments could not be evaluated" };
        }

        // Reached in supervised mode only for an in-scope target, and outside it whenever no value
        // looks executable.
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
    }

    private static bool ContainsExecutableCode(string value) => ExecutableMarkup.Contains(value);

    /// <summary>
    /// A null approval passes through unchanged; otherwise the details replace any already present,
    /// and they may be null.
    /// </summary>
    private ApprovalInfo AttachApprovalDetails(ApprovalInfo approvalInfo, IFieldEditPreparationExtension preparation, EditFieldsArgumentsContract.Arguments functionArgs)
    {
        if (approvalInfo is not null)
        {
            approvalInfo.Details = TryBuildApprovalDetails(preparation, functionArgs);
        }

        return approvalInfo;
    }

    // Shows the change the review panel offers a person before they approve: per field the store's current value and what the
    // call asks. Every failure degrades to no details rather than to a different decision.
    private EditFieldsApprovalDetails TryBuildApprovalDetails(IFieldEditPreparationExtension preparation, EditFieldsArgumentsContract.Arguments functionArgs)
    {
        try
        {
            // Without fields or a language there is nothing to compare, so no details are built.
            if (functionArgs?.Fields is null || functionArgs.Fields.Count == 0 || string.IsNullOrWhiteSpace(functionArgs.Language))
            {
                return null;
            }

            var item = ResolveTarget(preparation, functionArgs)?.Item;
            if (item is null)
            {
                return null;
            }

            // The canonical view is read synchronously here because approval runs synchronously.
            var canonicalView = Task.Run(() => CanonicalViewOf(functionArgs)).GetAwaiter().GetResult();
            var fields = new List<EditFieldsApprovalFieldDetails>();
            foreach (var entry in functionArgs.Fields)
            {
                var route = RouteFor(canonicalView, entry.Field);
                // No item-level canonical refusal is applied here; a field goes canonical or old
                // exactly by RouteFor, as it would at execution.
                var details = route.IsCanonical ? CanonicalApprovalField(route, entry.Value) : PreparedApprovalField(preparation, item, entry);
                if (details is not null)
                {
                    fields.Add(details);
                }
            }

            return fields.Count == 0 ? null : new EditFieldsApprovalDetails { ItemPath = item.Path, CapturedAt = DateTime.UtcNow, Fields = fields };
        }
        catch
        {
            return null;
        }
    }

    private static EditFieldsApprovalFieldDetails PreparedApprovalField(IFieldEditPreparationExtension preparation, ContentItemDescriptor item, EditFieldsArgumentsContract.FieldEdit entry)
    {
        // The same preparation call as ExecuteAsync, except that the last flag is false; the
        // extension's normalized value is what the review shows as proposed.
        var prepared = preparation.PrepareField(item, entry.Field, entry.Value, true, false);
        if (prepared is null || prepared.DeferUntilComplete || !prepared.Success)
        {
            // A field that cannot be prepared is no approval detail.
            return null;
        }

        return ApprovalField(prepared.FieldName, prepared.CurrentValue, prepared.NormalizedValue);
    }

    /// <summary>
    /// Both values go through the same truncator with the same limits, and Truncated is true if
    /// either one was cut.
    /// </summary>
    private static EditFieldsApprovalFieldDetails ApprovalField(string fieldName, string current, string proposed)
    {
        var currentValue = EditFieldApprovalValueTruncator.Truncate(current, 20000, 5000);
        var proposedValue = EditFieldApprovalValueTruncator.Truncate(proposed, 20000, 5000);
        return new EditFieldsApprovalFieldDetails
        {
            FieldName = fieldName,
            CurrentValue = currentValue.Value,
            ProposedValue = proposedValue.Value,
            Truncated = currentValue.Truncated || proposedValue.Truncated
        };
    }

    // A component the agent itself added to this exact page coordinate.
    private static bool IsAgentAddedComponent(AgentFunctionCallContext context, FieldEditTarget target, EditFieldsArgumentsContract.Arguments args)
    {
        var page = target?.PageItem;
        if (!args.IsComponentTarget || page is null || string.IsNullOrWhiteSpace(page.StoreId) || string.IsNullOrWhiteSpace(args.ComponentId))
        {
            return false;
        }

        return context?.Agent?.Context?.Components?.Any(component =>
            component.CreatedByAgent
            && NormalizeId(component.ComponentId) == NormalizeId(args.ComponentId)
            && NormalizeId(component.PageItem?.Id) == NormalizeId(page.Id.ToString())
            && string.Equals(component.PageItem?.Database, page.StoreId, StringComparison.Ordinal)
            && component.PageItem.Language == page.LanguageName
            && component.PageItem.Version == page.Version) == true;
    }

    /// <summary>
    /// True when a non-shared component call targets either the selected component itself, matched
    /// by exact ordinal id, or a local component nested under it. The selection must sit on the
    /// call's exact page coordinate, and the final decision is
    /// SelectedComponentEditScope.IsAllowed.
    /// </summary>
    private bool IsSelectedComponentFieldEdit(AgentFunctionCallContext context, FieldEditTarget target, EditFieldsArgumentsContract.Arguments args)
    {
        var selectedComponents = context?.Agent?.Context?.EditorContext?.CurrentlyViewing?.Components;
        if (!args.IsComponentTarget || target?.Item is null || target.IsSharedComponent || selectedComponents is null || selectedComponents.Count == 0)
        {
            return false;
        }

        return SelectedComponentEditScope.IsAllowed(context.Agent.Context, ItemDescriptors.From(target.Item), selected =>
        {
            if (selected?.PageItem is null
                || !Guid.TryParse(selected.PageItem.Id, out var pageId)
                || pageId != args.PageItemId
                || !string.Equals(selected.PageItem.Database, args.Store, StringComparison.Ordinal)
                || !string.Equals(selected.PageItem.Language, args.PageLanguage, StringComparison.Ordinal)
                || selected.PageItem.Version != args.PageVersion)
            {
                return null;
            }

            if (string.Equals(selected.ComponentId, args.ComponentId, StringComparison.Ordinal)
                || IsNestedLocalComponent(target.PageItem, selected.ComponentId, args.ComponentId))
            {
                return [ItemDescriptors.From(target.Item)];
            }

            return null;
        });
    }

    /// <summary>
    /// Looks the selected component up through the page's components provider and searches its
    /// local descendants for componentId. A provider that cannot be resolved is logged and gives
    /// false.
    /// </summary>
    private bool IsNestedLocalComponent(ContentItemDescriptor page, string selectedComponentId, string componentId)
    {
        if (page is null || string.IsNullOrWhiteSpace(selectedComponentId) || string.IsNullOrWhiteSpace(componentId))
        {
            return false;
        }

        IComponentsProvider provider;
        try
        {
            provider = ComponentsProviders?.GetProviderForPage(ContentItemReferences.ToContentItemReference(page));
        }
        catch (Exception exception)
        {
            TraceLog?.Warn<EditFieldsFunction>($"[EDIT FIELDS] Could not resolve a components provider for {page.Id}: {exception.Message}");
            return false;
        }

        var selected = provider?.GetComponent(selectedComponentId);
        // The visited set is case-insensitive, so ids differing only in case count as one
        // component during the walk.
        return selected is not null && ContainsLocalComponent(provider, selected, componentId, new(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Depth-first search through placeholders and their components. A shared component ends its
    /// branch, so a local component reached only through a shared one is never found. A repeated id
    /// also ends the branch, which stops cycles; a null id counts as the empty string, so a second
    /// component without an id is skipped.
    /// </summary>
    private static bool ContainsLocalComponent(IComponentsProvider provider, ComponentData component, string componentId, HashSet<string> visited)
    {
        if (component is null || component.IsShared || !visited.Add(component.Id ?? string.Empty))
        {
            return false;
        }

        // Ids are normalized before comparing, so different spellings of one id still match.
        if (string.Equals(NormalizeId(component.Id), NormalizeId(componentId), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var placeholder in provider.GetPlaceholders(component.Id) ?? [])
        {
            foreach (var child in provider.GetComponents(placeholder) ?? [])
            {
                if (ContainsLocalComponent(provider, child, componentId, visited))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Asks the extension for the item target, or for the component target on its page. It then
    /// accepts the answer only if the item matches the call's exact store, id, language and
    /// version, the component flag matches the call, and for components the page matches the call's
    /// page coordinate. Anything else gives null.
    /// </summary>
    private static FieldEditTarget ResolveTarget(IFieldEditPreparationExtension preparation, EditFieldsArgumentsContract.Arguments args)
    {
        var itemCoordinate = CoordinateOf(args.Store, args.ItemId, args.Language, args.Version);
        if (itemCoordinate is null)
        {
            return null;
        }

        FieldEditTarget target;
        if (args.IsComponentTarget)
        {
            // A component call reads PageVersion with .Value here, so it relies on a page version
            // being present.
            var pageCoordinate = CoordinateOf(args.Store, args.PageItemId, args.PageLanguage, args.PageVersion.Value);
            target = pageCoordinate is null ? null : preparation.ResolveComponentTarget(pageCoordinate, args.ComponentId, itemCoordinate);
        }
        else
        {
            target = preparation.ResolveItemTarget(itemCoordinate);
        }

        if (target?.Item is null || target.IsComponent != args.IsComponentTarget || !SameCoordinate(target.Item, args.Store, target.Item.Id, args.Language, args.Version))
        {
            return null;
        }

        if (!args.IsComponentTarget)
        {
            return target.Item.Id == args.ItemId ? target : null;
        }

        return target.Item.Id == args.ItemId && target.PageItem is not null && SameCoordinate(target.PageItem, args.Store, args.PageItemId, args.PageLanguage, args.PageVersion.Value) ? target : null;
    }

    /// <summary>
    /// Returns null for a blank store, an empty id, a null language or a negative version. For
    /// example, version -1 gives no coordinate and ResolveTarget returns null.
    /// </summary>
    private static ContentEditCoordinate CoordinateOf(string store, Guid id, string language, int version) =>
        !string.IsNullOrWhiteSpace(store) && id != Guid.Empty && language != null && version >= 0
            ? new ContentEditCoordinate(new ContentItemAddress(store, id), language, version)
            : null;

    /// <summary>
    /// Every part must match exactly, with ordinal comparison of store and language, so "en" and
    /// "EN" are different coordinates.
    /// </summary>
    private static bool SameCoordinate(ContentItemDescriptor item, string store, Guid id, string language, int version) =>
        item is not null && item.Id == id && item.Version == version && string.Equals(item.StoreId, store, StringComparison.Ordinal) && string.Equals(item.LanguageName, language, StringComparison.Ordinal);

    private static string FormatApprovalPathSuffix(FieldEditTarget target)
    {
        // Prefers the edited item's path and falls back to the page's path.
        var path = target?.Item?.Path ?? target?.PageItem?.Path;
        return string.IsNullOrEmpty(path) ? string.Empty : " Item path: " + path;
    }

    /// <summary>One planned field save: the field, its operation, the item it writes and how to find the main item.</summary>
    private sealed class PlannedEdit
    {
        public PlannedEdit(string fieldName, EditFieldOperation operation, ContentItemDescriptor target, Guid fieldId, Func<ItemDescriptor> getMainItem)
        {
            FieldName = fieldName;
            Operation = operation;
            Target = target;
            FieldId = fieldId;
            // A factory and not a value, so the main item is looked up only when the dispatcher
            // runs this edit.
            GetMainItem = getMainItem;
        }

        public string FieldName { get; }

        public EditFieldOperation Operation { get; }

        public ContentItemDescriptor Target { get; }

        public Guid FieldId { get; }

        public Func<ItemDescriptor> GetMainItem { get; }
    }

    /// <summary>How one entry is written: through the store's canonical editing view, or, without a field, the old path.</summary>
    private sealed class CanonicalRoute
    {
        public CanonicalRoute(EditingView view, FieldValue field)
        {
            View = view;
            Field = field;
        }

        /// <summary>
        /// One shared instance for every old-path entry; its IsCanonical is always false.
        /// </summary>
        public static readonly CanonicalRoute Old = new(null, null);

        public EditingView View { get; }

        public FieldValue Field { get; }

        /// <summary>
        /// Both parts are needed; a route is canonical only with a view and a field found in it.
        /// </summary>
        public bool IsCanonical => Field is not null && View is not null;
    }

    /// <summary>One exact component target and the page the store says owns it, for one component write.</summary>
    private sealed class ComponentTarget
    {
        public ComponentTarget(AgentItemRow page, string refusal)
        {
            Page = page;
            Refusal = refusal;
        }

        /// <summary>The component's own exact page item when it stands, else null.</summary>
        public AgentItemRow Page { get; }

        /// <summary>Why the component is not this call's target, in words ending "Nothing was written."; else null.</summary>
        public string Refusal { get; }
    }

    /// <summary>The store and its canonical editing view of the item.</summary>
    private sealed class CanonicalTarget
    {
        public CanonicalTarget(ContentBackend backend, EditingView view)
        {
            Backend = backend;
            View = view;
        }

        public ContentBackend Backend { get; }

        public EditingView View { get; }
    }

    /// <summary>
    /// Carries attributes for both Newtonsoft.Json and System.Text.Json, so either serializer
    /// writes the same camelCase names.
    /// </summary>
    private sealed class EditFieldsApprovalDetails
    {
        [JsonProperty("itemPath")]
        [System.Text.Json.Serialization.JsonPropertyName("itemPath")]
        public string ItemPath { get; set; }

        [JsonProperty("capturedAt")]
        [System.Text.Json.Serialization.JsonPropertyName("capturedAt")]
        public DateTime CapturedAt { get; set; }

        [JsonProperty("fields")]
        [System.Text.Json.Serialization.JsonPropertyName("fields")]
        public List<EditFieldsApprovalFieldDetails> Fields { get; set; }
    }

    private sealed class EditFieldsApprovalFieldDetails
    {
        [JsonProperty("fieldName")]
        [System.Text.Json.Serialization.JsonPropertyName("fieldName")]
        public string FieldName { get; set; }

        [JsonProperty("currentValue")]
        [System.Text.Json.Serialization.JsonPropertyName("currentValue")]
        public string CurrentValue { get; set; }

        [JsonProperty("proposedValue")]
        [System.Text.Json.Serialization.JsonPropertyName("proposedValue")]
        public string ProposedValue { get; set; }

        /// <summary>
        /// True when the current or the proposed value was shortened for display, so the shown
        /// values may not be the full ones.
        /// </summary>
        [JsonProperty("truncated")]
        [System.Text.Json.Serialization.JsonPropertyName("truncated")]
        public bool Truncated { get; set; }
    }
}
