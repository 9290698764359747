namespace Ixrovik.Ai.Functions;

using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents;
using Ixrovik.Operations;

/// <summary>
/// The per-row read predicate content tools resolve their results through: every hit and walked row
/// passes the access test for the running identity before it is returned.
/// </summary>
internal static class AgentToolReadGate
{
    /// <summary>
    /// The account name of the tool's running identity, as <see cref="AgentToolExecutionIdentity"/>
    /// resolves it.
    /// </summary>
    internal static string ReaderOf(AgentFunctionCallContext context, User executionUser)
    {
        // Null when no identity resolves. The null is then passed straight to the access check.
        return AgentToolExecutionIdentity.Resolve(context, executionUser)?.AccountName;
    }

    /// <summary>
    /// The predicate rows are checked with for one account: false for a null row and for a row the
    /// account may not read.
    /// </summary>
    internal static bool MayRead(AgentItemRow row, string readerName)
    {
        // A null row is refused before any access lookup takes place.
        return row != null && AgentAccess.MayReadAs(row.StoreId, row.Id, row.Locale, row.Version, readerName);
    }

    /// <summary>
    /// Resolves <paramref name="context"/>'s running identity (<see cref="ReaderOf"/>) and applies
    /// <see cref="MayRead(Ixrovik.Ai.Functions.AgentItemRow,string)"/> under it.
    /// </summary>
    internal static bool MayRead(AgentItemRow row, AgentFunctionCallContext context, User executionUser)
    {
        return MayRead(row, ReaderOf(context, executionUser));
    }

    /// <summary>The id/locale/version for <see cref="MayRead(Ixrovik.Ai.Functions.AgentItemRow,string)"/>.</summary>
    internal static bool MayRead(string storeId, Guid itemId, string locale, int version,
        AgentFunctionCallContext context, User executionUser)
    {
        return AgentAccess.MayReadAs(storeId, itemId, locale, version, ReaderOf(context, executionUser));
    }

    /// <summary>
    /// The row predicate for the running identity of <paramref name="context"/>, resolved once, for
    /// passing to content walks and searches.
    /// </summary>
    internal static Func<AgentItemRow, bool> RowGateFor(AgentFunctionCallContext context, User executionUser)
    {
        // The identity is resolved once, outside the lambda, so a walk over many rows does not
        // re-resolve it for each row.
        var readerName = ReaderOf(context, executionUser);
        return row => MayRead(row, readerName);
    }

    /// <summary>
    /// The identities read checks evaluate: the running identity's account name and, when it differs
    /// (ordinally ignoring case), the account the tool execution identity resolves from the context's
    /// requester and session user — or <paramref name="executionUser"/>. The running identity comes first.
    /// </summary>
    internal static IReadOnlyList<string> SiblingReadersOf(AgentFunctionCallContext context, User executionUser)
    {
        var running = ReaderOf(context, executionUser);
        // This resolver, unlike the agent-tool one, gets no agent identity and no full name. The
        // result can therefore differ from the running identity.
        var execution = ExecutionIdentityResolver.ResolveToolExecutionIdentity(
                context?.ImpersonatedUserName,
                context?.UserId,
                null,
                context?.Session?.User?.Name ?? executionUser?.Name,
                null)?.AccountName;

        // When the two names are equal ignoring case, only one is returned, so each row is checked
        // once rather than twice.
        return string.Equals(running, execution, StringComparison.OrdinalIgnoreCase)
            ? new[] { running }
            : new[] { running, execution };
    }

    /// <summary>
    /// True only when every named reader may read the row. A null or empty reader list reads nothing,
    /// rather than vacuously allowing every row.
    /// </summary>
    internal static bool MayReadAll(AgentItemRow row, IReadOnlyList<string> readerNames)
    {
        // An empty list must refuse every row. Without the Count check, All would return true for
        // every row.
        return row != null && readerNames != null && readerNames.Count > 0
            && readerNames.All(readerName => MayRead(row, readerName));
    }
}
