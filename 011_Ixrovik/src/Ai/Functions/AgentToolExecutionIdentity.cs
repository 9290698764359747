namespace Ixrovik.Ai.Functions;

using Ixrovik.Agents;
using Ixrovik.Operations;

/// <summary>
/// The one place content-tool calls resolve the identity an operation runs under: the call
/// <paramref name="context"/>'s impersonated requester, user id and agent identity, with the session
/// user's name and full name — or, where the session names none, <paramref name="executionUser"/>'s.
/// </summary>
internal static class AgentToolExecutionIdentity
{
    /// <summary>
    /// The session user's name and full name take precedence, and each falls back to executionUser
    /// on its own. The result can therefore mix the session's name with executionUser's full name.
    /// </summary>
    internal static ExecutionIdentity Resolve(AgentFunctionCallContext context, User executionUser = null)
    {
        return ExecutionIdentityResolver.ResolveAgentToolExecutionIdentity(
            context?.ImpersonatedUserName,
            context?.UserId,
            context?.Agent?.UserId,
            context?.Agent?.UserDisplayName,
            context?.Session?.User?.Name ?? executionUser?.Name,
            context?.Session?.User?.FullName ?? executionUser?.FullName);
    }
}
