using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings
{
    public class AgentProfileConfig
    {
        public SettingsId Id { get; set; }
        public string Key { get; set; } = string.Empty;
        public bool IsSystem { get; set; }
        public SettingsId? FolderId { get; set; }
        /// <summary>
        /// A dictionary assigned through the setter brings its own comparer, so GetField("title")
        /// and GetField("Title") match the same entry only while the map still ignores case.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<AgentPromptConfig> Prompts { get; set; } = new List<AgentPromptConfig>();
        public List<AgentProfileTodoConfig> PreconfiguredTodos { get; set; } = new List<AgentProfileTodoConfig>();

        public string GetField(string fieldName)
        {
            return Fields.TryGetValue(fieldName, out var value) ? value : null;
        }

        public AgentProfileConfig Clone()
        {
            var clone = (AgentProfileConfig)MemberwiseClone();
            // The comparer is passed explicitly because this copy constructor would otherwise use
            // default, case-sensitive comparison.
            clone.Fields = new Dictionary<string, string>(Fields, StringComparer.OrdinalIgnoreCase);
            clone.Prompts = Prompts.Select(prompt => prompt.Clone()).ToList();
            clone.PreconfiguredTodos = PreconfiguredTodos.Select(todo => todo.Clone()).ToList();
            return clone;
        }
    }

    public class AgentPromptConfig
    {
        public SettingsId Id { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Prompt { get; set; }

        public AgentPromptConfig Clone()
        {
            return (AgentPromptConfig)MemberwiseClone();
        }
    }

    public class AgentProfileTodoConfig
    {
        public SettingsId Id { get; set; }
        public string Title { get; set; }
        public string Instructions { get; set; }
        public Guid? AgentProfileId { get; set; }

        public AgentProfileTodoConfig Clone()
        {
            return (AgentProfileTodoConfig)MemberwiseClone();
        }
    }
}
