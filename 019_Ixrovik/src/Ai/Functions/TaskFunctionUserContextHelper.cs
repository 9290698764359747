/*
 * Works out, for an agent running a function call, which task it belongs to, which user it acts
 * as, that user's display name and Sitecore roles, and whether that user can see any attachments
 * on the task. The task id comes from the agent's TaskId or else from a "taskId" entry in its
 * context data, and the username comes from the agent, the call session or the current Sitecore
 * context user, falling back to "system". HasAccessibleTaskAttachmentsAsync chains these: it
 * resolves the task id, the username and its roles, then asks the task service for attachments
 * under that identity. Lookups of Sitecore accounts swallow their exceptions and fall back to the
 * context user or the raw username.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    internal static class TaskFunctionUserContextHelper
    {
        /// <summary>
        /// Prefers the agent's own TaskId unless it is Guid.Empty, then a "taskId" value in the
        /// context's AdditionalData, converted with ToString and parsed as a Guid. Returns null for
        /// a null agent or when neither source yields a Guid.
        /// </summary>
        public static Guid? ResolveAssociatedTaskId(Agent agent)
        {
            if (agent?.TaskId.HasValue == true && agent.TaskId.Value != Guid.Empty)
            {
                return agent.TaskId.Value;
            }

            if (agent?.Context?.AdditionalData != null &&
                agent.Context.AdditionalData.TryGetValue("taskId", out var rawTaskId) &&
                rawTaskId != null &&
                Guid.TryParse(rawTaskId.ToString(), out var parsedTaskId))
            {
                return parsedTaskId;
            }

            return null;
        }

        /// <summary>
        /// Runs the same lookup starting from the call context; a null context or agent yields
        /// null.
        /// </summary>
        public static Guid? ResolveAssociatedTaskId(AgentFunctionCallContext context)
        {
            return ResolveAssociatedTaskId(context?.Agent);
        }

        public static bool HasAssociatedTask(Agent agent)
        {
            return ResolveAssociatedTaskId(agent).HasValue;
        }

        /// <summary>
        /// An agent with a blank UserId acts as the current Sitecore context user, or as "system"
        /// when there is none.
        /// </summary>
        public static string ResolveUsername(Agent agent)
        {
            return string.IsNullOrWhiteSpace(agent?.UserId)
                ? Sitecore.Context.User?.Name ?? "system"
                : agent.UserId;
        }

        /// <summary>
        /// Precedence is the passed user, then the call session's user, then the Sitecore context
        /// user, then "system"; a null at any step falls through to the next.
        /// </summary>
        public static string ResolveUsername(User user, AgentFunctionCallContext context)
        {
            return user?.Name
                ?? context?.Session?.User?.Name
                ?? Sitecore.Context.User?.Name
                ?? "system";
        }

        /// <summary>
        /// Returns false without throwing when there is no task service, no associated task, or the
        /// lookup fails, logging a warning for a failure if a trace log is given. Otherwise it
        /// returns true only if the service returns at least one attachment.
        /// </summary>
        public static async Task<bool> HasAccessibleTaskAttachmentsAsync(
            Agent agent,
            ITaskService taskService,
            ITraceLog traceLog = null)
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

            // Attachments are requested under the agent's resolved identity, so the result depends
            // on that username and the roles found for it.
            var username = ResolveUsername(agent);
            var roleNames = ResolveRoleNames(username);

            try
            {
                var attachments = await taskService.GetAttachmentsAsync(taskId.Value, username, roleNames);
                return attachments?.Any() == true;
            }
            catch (Exception exception)
            {
                traceLog?.Warn<TraceScope>($"Failed to check task attachments for agent {agent?.Id}: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tries four sources in turn: the passed user's FullName, the context user's profile name
        /// when username matches it ignoring case, the profile of the Sitecore account named
        /// username, and finally username itself, which may be null or blank.
        /// </summary>
        public static string ResolveDisplayName(User user, string username)
        {
            if (!string.IsNullOrWhiteSpace(user?.FullName))
            {
                return user.FullName;
            }

            if (string.Equals(Sitecore.Context.User?.Name, username, StringComparison.OrdinalIgnoreCase))
            {
                var currentProfileName = Sitecore.Context.User?.Profile?.FullName;
                if (!string.IsNullOrWhiteSpace(currentProfileName))
                {
                    return currentProfileName;
                }
            }

            if (!string.IsNullOrWhiteSpace(username))
            {
                try
                {
                    // Any exception from the account lookup is swallowed, so the method falls back
                    // to returning the raw username.
                    var sitecoreUser = Sitecore.Security.Accounts.User.FromName(username, true);
                    var fullName = sitecoreUser?.Profile?.FullName;
                    if (!string.IsNullOrWhiteSpace(fullName))
                    {
                        return fullName;
                    }
                }
                catch
                {
                }
            }

            return username;
        }

        /// <summary>
        /// Roles of the named Sitecore account are used when it has any; a blank name, an empty
        /// role list or a failed lookup falls back to the current context user's roles.
        /// </summary>
        public static IEnumerable<string> ResolveRoleNames(string username)
        {
            if (!string.IsNullOrWhiteSpace(username))
            {
                try
                {
                    var sitecoreUser = Sitecore.Security.Accounts.User.FromName(username, true);
                    var sitecoreRoles = GetRoleNames(sitecoreUser);
                    if (sitecoreRoles.Any())
                    {
                        return sitecoreRoles;
                    }
                }
                catch
                {
                }
            }

            return GetRoleNames(Sitecore.Context.User);
        }

        /// <summary>
        /// Drops null or blank role names and removes duplicates ignoring case, keeping the first
        /// spelling seen; a null user or role collection gives an empty list, never null.
        /// </summary>
        private static List<string> GetRoleNames(Sitecore.Security.Accounts.User sitecoreUser)
        {
            return sitecoreUser?.Roles?
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => r.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
        }

        /// <summary>
        /// Used only as the type argument that tags this helper's warning in the trace log.
        /// </summary>
        private sealed class TraceScope
        {
        }
    }
}
