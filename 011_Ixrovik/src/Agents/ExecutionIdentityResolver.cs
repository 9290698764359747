namespace Ixrovik.Agents
{
    /// <summary>
    /// Resolves and normalises identity for agent execution and tool calls.
    /// </summary>
    public static partial class ExecutionIdentityResolver
    {
        /// <summary>
        /// Whitespace-only input becomes null rather than an empty string, so callers can test for
        /// a missing user with one IsNullOrWhiteSpace check.
        /// </summary>
        public static string NormalizeUserId(string userId)
        {
            return string.IsNullOrWhiteSpace(userId)
                ? null
                : userId.Trim();
        }

        public static string NormalizeUserDisplayName(string userDisplayName, string fallbackUserId = null)
        {
            var normalizedDisplayName = string.IsNullOrWhiteSpace(userDisplayName)
                ? null
                : userDisplayName.Trim();

            // The display name falls back to the trimmed user id, so ("  ", " jdoe ") gives
            // "jdoe". It is null only when both are blank.
            return normalizedDisplayName ?? NormalizeUserId(fallbackUserId);
        }

        public static ExecutionIdentity ResolveToolExecutionIdentity(
            string impersonatedUserName,
            string agentUserId,
            string agentUserDisplayName,
            string sessionUserName,
            string sessionUserDisplayName)
        {
            // Precedence is impersonated user, then agent user, then session user.
            var normalizedImpersonatedUserName = NormalizeUserId(impersonatedUserName);
            if (!string.IsNullOrWhiteSpace(normalizedImpersonatedUserName))
            {
                // An impersonated name is used as both id and display name, and
                // agentUserDisplayName is ignored in this case.
                return new ExecutionIdentity(normalizedImpersonatedUserName, normalizedImpersonatedUserName);
            }

            var normalizedAgentUserId = NormalizeUserId(agentUserId);
            if (!string.IsNullOrWhiteSpace(normalizedAgentUserId))
            {
                return new ExecutionIdentity(
                    normalizedAgentUserId,
                    NormalizeUserDisplayName(agentUserDisplayName, normalizedAgentUserId));
            }

            var normalizedSessionUserId = NormalizeUserId(sessionUserName);
            return new ExecutionIdentity(
                normalizedSessionUserId,
                NormalizeUserDisplayName(sessionUserDisplayName, normalizedSessionUserId));
        }

        /// <summary>
        /// The identity a content tool of an agent runs under: the impersonated user, then the user
        /// who made the call, then the agent's own user, then the session user.
        /// </summary>
        public static ExecutionIdentity ResolveAgentToolExecutionIdentity(
            string impersonatedUserName,
            string requestUserId,
            string agentUserId,
            string agentUserDisplayName,
            string sessionUserName,
            string sessionUserDisplayName)
        {
            var normalizedRequestUserId = NormalizeUserId(requestUserId);
            if (string.IsNullOrWhiteSpace(NormalizeUserId(impersonatedUserName)) && !string.IsNullOrWhiteSpace(normalizedRequestUserId))
            {
                // The session user's display name belongs to the requester only when both name the
                // same account.
                var displayName = string.Equals(normalizedRequestUserId, NormalizeUserId(sessionUserName), System.StringComparison.OrdinalIgnoreCase)
                    ? sessionUserDisplayName
                    : null;
                return new ExecutionIdentity(normalizedRequestUserId, NormalizeUserDisplayName(displayName, normalizedRequestUserId));
            }

            return ResolveToolExecutionIdentity(impersonatedUserName, agentUserId, agentUserDisplayName, sessionUserName, sessionUserDisplayName);
        }

        /// <summary>
        /// The user feedback (comments, suggestions) is shown to: the session user, else the
        /// explicit user. Null when neither is named.
        /// </summary>
        public static string ResolveFeedbackViewerUserId(string sessionUserName, string userName)
        {
            return NormalizeUserId(sessionUserName) ?? NormalizeUserId(userName);
        }
    }
}
