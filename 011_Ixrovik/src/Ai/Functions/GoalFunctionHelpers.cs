/*
 * Holds shared pieces for the goal tools: a fixed vocabulary text describing the expected
 * goal-data keys, and builders that derive an agent actor and its project id from a call context.
 */
using System;
using Ixrovik.Operations;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Shared helpers for agent goal tools.
    /// </summary>
    internal static class GoalFunctionHelpers
    {
        /// <summary>
        /// Canonical data-key vocabulary for goal data.
        /// </summary>
        public const string DataVocabulary =
            " Canonical goal-data keys: summary (markdown string), metrics [{label,value}], links [{label?,url}], recommendations [string|{text,severity?,store?,itemId?,language?}], score {value,max?,label?}, severityCounts {critical?,high?,medium?,low?,info?}, checks [{label,status,details?}], table {columns,rows,caption?}, itemRefs [{store,itemId,language,version?,label?,path?}], taskRefs [{taskId,projectId?,label?}]. Content links require their own exact store and locale; a recommendation with itemId must also carry store and language. Keep lists/tables small.";

        /// <summary>
        /// Builds an actor of type Agent. A null context or user leaves the matching field null
        /// rather than failing, and the project id comes from ResolveContextProjectId.
        /// </summary>
        public static GoalActorContext BuildAgentActor(AgentFunctionCallContext context, User user)
        {
            return new GoalActorContext
            {
                ActorType = "Agent",
                AgentId = context?.Agent?.Id,
                UserName = user?.Name,
                ActorProjectId = ResolveContextProjectId(context)
            };
        }

        /// <summary>
        /// Returns a project id only when additionalData holds a non-null projectId whose string
        /// form parses as a GUID. A value such as "abc", a null value or a missing key yields null
        /// rather than an error.
        /// </summary>
        public static Guid? ResolveContextProjectId(AgentFunctionCallContext context)
        {
            var additionalData = context?.Agent?.Context?.AdditionalData;
            if (additionalData != null &&
                additionalData.TryGetValue("projectId", out var projectIdObj) &&
                projectIdObj != null &&
                Guid.TryParse(projectIdObj.ToString(), out var projectId))
            {
                return projectId;
            }

            return null;
        }
    }
}
