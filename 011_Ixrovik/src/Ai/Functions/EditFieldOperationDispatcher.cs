using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Services;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Locks, writes and unlocks one field per call, and returns either a success message or the exact
/// refusal text the edit service produced.
/// </summary>
internal sealed class EditFieldOperationDispatcher : IEditFieldOperationDispatcher
{
    private readonly EditService _editService;
    private readonly AgentOperationGate _agentOperationGate;

    /// <summary>
    /// Returned verbatim as the tool error, so its wording is what the agent reads.
    /// </summary>
    internal const string NoActingPersonRefusal = "The agent's field edit names no person to act for, so no field was locked and nothing was written.";

    public EditFieldOperationDispatcher(
        EditService editService,
        AgentOperationGate agentOperationGate)
    {
        _editService = editService;
        _agentOperationGate = agentOperationGate;
    }

    /// <summary>
    /// The person an agent edit, lock, or agent-identity write acts for - resolved from the lease, not from the AI account
    /// chain. A visitor lease names its principal; a chain, with no lease, names the session user, so a session-backed agent
    /// keeps its human's writes.
    /// </summary>
    internal static Ixrovik.Security.ContentSubject RunPersonOf(AgentFunctionCallContext context, EditSession session)
        => AgentAccess.NamedSubject(context?.UserId ?? session?.User?.Name);

    /// <summary>
    /// Returns the refusal before any gate or lock is taken when no acting person can be named, so
    /// a refused call leaves nothing held.
    /// </summary>
    public async Task<ToolCallResult> ExecuteAsync(EditFieldOperation operation, ContentItemDescriptor item, System.Guid fieldId, AgentFunctionCallContext context, System.Func<ItemDescriptor> getMainItem)
    {
        var itemDescriptor = new ItemDescriptor
        {
            Id = item.Id.ToString(),
            Name = item.Name,
            Path = item.Path,
            Language = item.LanguageName,
            Version = item.Version,
            Database = item.StoreId
        };

        // Get session - either from Ambient context or from call context.Session
        var session = context?.Session ?? Ixrovik.Operations.AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue;
        // With no agent on the context, a fresh id is used, so the lock taken here can only be
        // released by this same call.
        var agentLockId = context?.Agent?.Id ?? System.Guid.NewGuid();

        // Get current user session ID (not persisted - used for session validation)
        var currentUserSessionId = session?.SessionId ?? System.Guid.Empty;

        // The acting person is the AI account credential when one is on the lease; a session-backed agent runs under the
        // session user recorded on it. A visitor with no account and no editor-user cookie has no person to act for, so
        // nothing is locked and nothing written rather than acting unowned.
        var actingPerson = AgentAccess.NamedSubject(
            AgentToolExecutionIdentity.Resolve(context, operation?.User).AccountName);
        if (actingPerson is null)
        {
            return new ToolCallResult { Error = NoActingPersonRefusal };
        }

        // One assistant tool call is a single logical edit operation. Do not let
        // public agent, scheduled task, and webhook calls interleave their lock +
        // execute + unlock lifecycle. The awaited call batch is acquired by the
        // executor; this protects each operation when one is invoked directly.
        using (_agentOperationGate is null
            ? null
            : await _agentOperationGate.AcquireAsync(CancellationToken.None))
        {
            // Acquire lock with agent identity and current session ID for validation
            var lockResult = _editService.LockFieldForAgent(itemDescriptor, fieldId, agentLockId, currentUserSessionId, actingPerson, RunPersonOf(context, session));
            if (!lockResult.Success)
            {
                // A lock failure returns before the try block, so the finally never releases a
                // lock this call did not obtain.
                return new ToolCallResult { Error = lockResult.Error ?? "Failed to acquire field lock" };
            }

            // The lock is released in finally, so a throwing Execute or getMainItem cannot leave
            // the field locked under agentLockId.
            try
            {
                // The EditFieldOperation's MainItem is only set to the main content item by the
                // direct content-editor path; for an agent-driven edit, populate it here. Tools
                // like Plausible derive a FieldEditor from MainItem.Id (Guid.Parse), and throw
                // FormatException when it's null - mirror what the direct path passes.
                operation.MainItem = getMainItem();
                // isFromCommandEdit=false prevents SendFieldUnlockedMessage from acquiring
                // UserMetadataLock for notification purposes (matching direct lock pattern)
                var executeError = await _editService.Execute(
                    operation,
                    session);

                // A rejection that reaches us as a string is a pre-validation refusal (field/path not
                // executable) carrying the exact reason the agent must see. It must never be answered
                // with a bare "Field has been updated." - that is the lie the agent told itself while
                // the item was never written, then went looking for an executor that would do the job.
                return string.IsNullOrWhiteSpace(executeError)
                    ? new ToolCallResult { Message = "Field updated." }
                    : new ToolCallResult { Error = executeError };
            }
            finally
            {
                // Release field lock - match the direct pattern which uses full unlock
                _editService.ReleaseFieldLocks(agentLockId);
            }
        }
    }

}
