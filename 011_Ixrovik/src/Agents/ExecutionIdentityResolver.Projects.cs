namespace Ixrovik.Agents
{
    public static partial class ExecutionIdentityResolver
    {
        /// <summary>
        /// The identity a project's agents run under when one is started: the project's execution
        /// user while the starting user may act as it (it is that user, or an administrator),
        /// otherwise the starting user.
        /// </summary>
        public static ExecutionIdentity ResolveRuntimeProjectExecutionIdentity(
            string projectExecutionUserId,
            string projectExecutionUserDisplayName,
            string fallbackUserId,
            string fallbackUserDisplayName,
            bool fallbackIsAdministrator)
        {
            var normalizedProjectUserId = NormalizeUserId(projectExecutionUserId);
            if (!string.IsNullOrWhiteSpace(normalizedProjectUserId)
                && (fallbackIsAdministrator || IsUnchangedExecutionUser(normalizedProjectUserId, fallbackUserId)))
            {
                return new ExecutionIdentity(
                    normalizedProjectUserId,
                    NormalizeUserDisplayName(projectExecutionUserDisplayName, normalizedProjectUserId));
            }

            var normalizedFallbackUserId = NormalizeUserId(fallbackUserId);
            return new ExecutionIdentity(
                normalizedFallbackUserId,
                NormalizeUserDisplayName(fallbackUserDisplayName, normalizedFallbackUserId));
        }

        /// <summary>
        /// The execution user a project is created or updated with: the explicitly requested user,
        /// else the requesting user. Naming another user than oneself needs
        /// <paramref name="allowImpersonation"/>; without it the request is refused.
        /// </summary>
        public static ExecutionIdentity ResolveRequestedProjectExecutionIdentity(
            string explicitExecutionUserId,
            string explicitExecutionUserDisplayName,
            string fallbackUserId,
            string fallbackUserDisplayName,
            bool allowImpersonation)
        {
            var normalizedExplicitUserId = NormalizeUserId(explicitExecutionUserId);
            if (!string.IsNullOrWhiteSpace(normalizedExplicitUserId)
                && !allowImpersonation
                && !IsUnchangedExecutionUser(normalizedExplicitUserId, fallbackUserId))
            {
                throw new System.UnauthorizedAccessException("Only an administrator can run a project as another user.");
            }

            return ResolveRuntimeProjectExecutionIdentity(
                normalizedExplicitUserId,
                explicitExecutionUserDisplayName,
                fallbackUserId,
                fallbackUserDisplayName,
                true);
        }

        /// <summary>Whether two execution user ids name the same user: trimmed, ignoring case; two blanks are the same.</summary>
        public static bool IsUnchangedExecutionUser(string requestedUserId, string currentUserId)
        {
            return string.Equals(NormalizeUserId(requestedUserId), NormalizeUserId(currentUserId), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
