using System.Collections.Generic;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Security;

namespace Ixrovik.Agents.Todo
{
    /// <summary>
    /// Seeds the todo list in an agent's context data from a profile's preconfigured todos.
    /// </summary>
    public static class PreconfiguredTodoSeeder
    {
        public static bool EnsurePreconfiguredTodos(AgentContextData? context, AgentProfile? profile)
        {
            if (context == null || profile == null)
                return false;

            // The dictionary is created even when seeding then writes nothing, so a null
            // AdditionalData always ends up as an empty dictionary.
            context.AdditionalData ??= new Dictionary<string, object>();
            return PreconfiguredTodoSeedCore.SeedTodoList(
                context.AdditionalData,
                profile.GetPreconfiguredTodos());
        }

        public static bool EnsurePreconfiguredTodosElevated(AgentContextData? context, AgentProfile? profile)
        {
            if (context == null || profile == null)
                return false;

            context.AdditionalData ??= new Dictionary<string, object>();
            using (SystemContentScope.Enter())
            {
                return PreconfiguredTodoSeedCore.SeedTodoList(
                    context.AdditionalData,
                    profile.GetPreconfiguredTodos());
            }
        }
    }
}
