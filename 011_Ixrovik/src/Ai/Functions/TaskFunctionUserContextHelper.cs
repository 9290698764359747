/*
 * Works out which task an agent call is tied to and who it acts for. The task id comes from the
 * agent's TaskId or from its context data. Usernames, display names and role names fall back from
 * the agent or call context to the ambient user and finally to fixed defaults. The two async
 * checks resolve username and roles before asking ITaskService, and turn any service failure into
 * false with a warning. Context-data keys are read two ways: 'taskId' through the dictionary's own
 * TryGetValue, and the decision-point keys by a case-insensitive scan.
 */
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Tasks;
using System.Linq;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Helper for task functions that need to resolve username and display name.
    /// </summary>
    internal static class TaskFunctionUserContextHelper
    {
        public static Guid? ResolveAssociatedTaskId(Models.Agent agent)
        {
            // A TaskId of Guid.Empty counts as unset, so the context data is tried next.
            if (agent?.TaskId.HasValue == true && agent.TaskId.Value != Guid.Empty)
            {
                return agent.TaskId.Value;
            }

            // The stored value is read through ToString, so both a Guid and its string form parse;
            // a value that does not parse gives null.
            if (agent?.Context?.AdditionalData != null &&
                agent.Context.AdditionalData.TryGetValue("taskId", out var taskIdObj) &&
                taskIdObj != null &&
                Guid.TryParse(taskIdObj.ToString(), out var taskId))
            {
                return taskId;
            }

            return null;
        }

        public static Guid? ResolveAssociatedTaskId(AgentFunctionCallContext context)
        {
            return ResolveAssociatedTaskId(context?.Agent);
        }

        public static bool HasAssociatedTask(Models.Agent agent)
        {
            return ResolveAssociatedTaskId(agent).HasValue;
        }

        public static string ResolveUsername(Models.Agent agent)
        {
            // Blank UserId values are skipped; when there is also no ambient user, the name is
            // 'system'.
            if (!String.IsNullOrWhiteSpace(agent?.UserId))
            {
                return agent.UserId;
            }

            var ambientUser = ContentSubjects.DescribeAmbient();
            return ambientUser?.UserName ?? "system";
        }

        /// <summary>
        /// Only null falls through this chain, so an empty user name is returned as is. The agent
        /// overload, by contrast, skips a blank UserId.
        /// </summary>
        public static string ResolveUsername(Ixrovik.Operations.User? user, AgentFunctionCallContext? context)
        {
            return user?.Name
                ?? context?.Session?.User?.Name
                ?? ContentSubjects.DescribeAmbient()?.UserName
                ?? "system";
        }

        public static async Task<bool> HasAccessibleTaskAttachmentsAsync(
            Models.Agent agent,
            ITaskService? taskService,
            ITraceLog? traceLog = null)
        {
            if (taskService == null)
            {
                return false;
            }

            var taskId = ResolveAssociatedTaskId(agent);
            if (!taskId.HasValue)
            {
                return false;
            }

            // Username and roles are resolved from the agent, not from the caller, so the task
            // query runs with the agent's resolved user.
            var username = ResolveUsername(agent);
            var roles = ResolveRoleNames(username);

            try
            {
                var attachments = await taskService.GetAttachmentsAsync(taskId.Value, username, roles);
                // A null attachment list and an empty one both count as no attachments.
                return attachments != null && attachments.Any();
            }
            catch (Exception ex)
            {
                traceLog?.Warn<TraceScope>($"Failed to check task attachments for agent {agent?.Id}: {ex.Message}");
                return false;
            }
        }

        public static async Task<bool> IsDecisionPointTaskAgentAsync(
            Models.Agent agent,
            ITaskService? taskService,
            ITraceLog? traceLog = null)
        {
            if (agent == null)
            {
                return false;
            }

            // An explicit flag decides first when it parses as a boolean, even when it is false:
            // 'False' returns false without looking at taskType or the service. A value that does
            // not parse, such as 'yes', falls through to the next check.
            if (TryGetAdditionalDataValue(agent.Context?.AdditionalData, "isDecisionPointTask", out var isDecisionPointTaskObj) &&
                Boolean.TryParse(isDecisionPointTaskObj?.ToString(), out var isDecisionPointTask))
            {
                return isDecisionPointTask;
            }

            // Next comes a taskType entry in the context data. Only a match returns here; any
            // other value moves on to the service lookup.
            if (TryGetAdditionalDataValue(agent.Context?.AdditionalData, "taskType", out var taskTypeObj) &&
                IsDecisionPointTaskType(taskTypeObj?.ToString()))
            {
                return true;
            }

            if (taskService == null)
            {
                return false;
            }

            var taskId = ResolveAssociatedTaskId(agent);
            if (!taskId.HasValue)
            {
                return false;
            }

            var username = ResolveUsername(agent);
            var roles = ResolveRoleNames(username);

            try
            {
                var task = await taskService.GetTaskAsync(taskId.Value, username, roles);
                // A task that the service returns as null counts as not a decision point.
                return IsDecisionPointTaskType(task?.TaskType);
            }
            catch (Exception ex)
            {
                traceLog?.Warn<TraceScope>($"Failed to check Decision Point task type for agent {agent?.Id}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tries, in order, the user's FullName, then the ambient user's display name when that
        /// user has the same username ignoring case, then the account's display name. If all of
        /// these fail, the username itself is returned.
        /// </summary>
        public static string ResolveDisplayName(Ixrovik.Operations.User? user, string username)
        {
            if (!String.IsNullOrWhiteSpace(user?.FullName))
            {
                return user.FullName;
            }

            var ambientUser = ContentSubjects.DescribeAmbient();
            if (String.Equals(ambientUser?.UserName, username, StringComparison.OrdinalIgnoreCase))
            {
                var displayName = ambientUser?.DisplayName;
                if (!String.IsNullOrWhiteSpace(displayName))
                {
                    return displayName;
                }
            }

            if (!String.IsNullOrWhiteSpace(username))
            {
                // Lookup failures are swallowed, so the method falls back to returning the
                // username.
                try
                {
                    var resolvedUser = ContentSubjects.DescribeAccount(username);
                    if (!String.IsNullOrWhiteSpace(resolvedUser?.DisplayName))
                    {
                        return resolvedUser.DisplayName;
                    }
                }
                catch
                {
                }
            }

            return username;
        }

        public static IEnumerable<string> ResolveRoleNames(string username)
        {
            if (!String.IsNullOrWhiteSpace(username))
            {
                try
                {
                    var resolvedUser = ContentSubjects.DescribeAccount(username);
                    var roleNames = resolvedUser?.RoleNames?.ToList() ?? new List<string>();
                    // An account with no roles, or a lookup that throws, falls back to the ambient
                    // user's roles rather than to an empty set.
                    if (roleNames.Any())
                    {
                        return roleNames;
                    }
                }
                catch
                {
                }
            }

            var ambientUser = ContentSubjects.DescribeAmbient();
            return ambientUser?.RoleNames?.ToList() ?? new List<string>();
        }

        private static bool IsDecisionPointTaskType(string? taskType)
        {
            // Trims and ignores case, so ' decisionpoint ' matches.
            return String.Equals(taskType?.Trim(), "DecisionPoint", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryGetAdditionalDataValue(IDictionary<string, object>? additionalData, string key, out object? value)
        {
            value = null;

            if (additionalData == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // Returns the first key that matches ignoring case, in enumeration order. A blank key
            // or a null dictionary gives false with value null.
            foreach (var entry in additionalData)
            {
                if (!String.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                value = entry.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empty marker type used only as the Warn&lt;T&gt; type argument, since a static class
        /// such as this helper cannot be a type argument.
        /// </summary>
        private sealed class TraceScope
        {
        }
    }
}
