/*
 * Holds the in-memory settings records for agent skills, tools, AI text and image editing, and AI
 * generators. It also holds the rules that combine shipped defaults with customer-saved entries.
 * Each record's Clone copies its lists and dictionaries so an edited copy cannot alter the source,
 * and nested records are cloned through their own Clone. The Merge classes build the effective
 * list by matching on the settings id. The skill and tool ExpandTargets methods select entries by
 * their own id or by any ancestor id.
 */
namespace Ixrovik.Settings;

public class AgentSkillConfig
{
    public SettingsId Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public SettingsId? FolderId { get; set; }
    public bool Disabled { get; set; }
    public string Description { get; set; }
    public string Instructions { get; set; }
    public List<Guid> AncestorIds { get; set; } = [];
    public List<Guid> AllowedAgentProfileIds { get; set; } = [];
    public List<Guid> AdditionalAllowedToolIds { get; set; } = [];
    public string ContentAllowancesRaw { get; set; }
    public string FilesystemAllowancesRaw { get; set; }
    public string ProvidersRaw { get; set; }
    public string RequiredCapabilitiesRaw { get; set; }

    public AgentSkillConfig Clone()
    {
        // MemberwiseClone shares every reference, so the three Guid lists are rebuilt afterwards.
        // The string properties can stay shared because strings are immutable.
        var clone = (AgentSkillConfig)MemberwiseClone();
        clone.AncestorIds = [.. AncestorIds];
        clone.AllowedAgentProfileIds = [.. AllowedAgentProfileIds];
        clone.AdditionalAllowedToolIds = [.. AdditionalAllowedToolIds];
        return clone;
    }
}

public static class AgentSkillMerge
{
    public static List<AgentSkillConfig> Effective(
        IEnumerable<AgentSkillConfig> defaults,
        IEnumerable<AgentSkillConfig> customer)
    {
        // Customer entries are laid over the defaults by Id: a match replaces the default in
        // place, otherwise the entry is appended. If the customer sequence holds two entries with
        // the same new Id, the first is appended and the second then replaces it. The list keeps
        // the given instances themselves, not clones.
        var merged = defaults.ToList();
        foreach (var customized in customer)
        {
            var index = merged.FindIndex(skill => skill.Id == customized.Id);
            if (index >= 0)
            {
                merged[index] = customized;
            }
            else
            {
                merged.Add(customized);
            }
        }

        // The list is sorted by Key, ignoring case, with invariant culture. OrderBy is stable, so
        // entries with equal keys keep their merge order.
        return merged
            .OrderBy(skill => skill.Key, StringComparer.InvariantCultureIgnoreCase)
            .ToList();
    }

    public static List<AgentSkillConfig> ExpandTargets(
        IEnumerable<AgentSkillConfig> skills,
        IEnumerable<Guid> targetIds)
    {
        // Empty Guids are dropped and a null sequence counts as empty. With no targets, nothing is
        // returned rather than everything.
        var targets = new HashSet<Guid>((targetIds ?? []).Where(id => id != Guid.Empty));
        return targets.Count == 0
            ? []
            : [.. skills.Where(skill => targets.Contains(skill.Id.Value)
                                        || skill.AncestorIds.Any(targets.Contains))];
    }
}

public class AgentToolConfig
{
    public SettingsId Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public Guid TemplateId { get; set; }
    public SettingsId? FolderId { get; set; }
    public string FunctionName { get; set; }
    public string Label { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// System.Text.Json omits this property when it is false, so only hidden tools carry it in the
    /// output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool HiddenFromMcp { get; set; }

    public string Script { get; set; }
    public string SchemaJson { get; set; }
    public string ApprovalScript { get; set; }

    public bool AutoApproveSpawn { get; set; }

    public Guid? ModelId { get; set; }
    public Guid? LinkedServerId { get; set; }
    public string McpSchemaJson { get; set; }
    public List<Guid> AncestorIds { get; set; } = [];
    public List<Guid> AllowedAgentProfileIds { get; set; } = [];
    public string AvailableSizes { get; set; }
    public string AvailableQualityOptions { get; set; }
    public string AvailableModerationOptions { get; set; }
    public bool CreateUserFolders { get; set; }
    /// <summary>
    /// Keys are compared ordinally, so "Size" and "size" are distinct. Clone passes the same
    /// comparer so copies keep that behaviour.
    /// </summary>
    public Dictionary<string, string> ExtraFields { get; set; } = new(StringComparer.Ordinal);
    public Guid? DefaultMediaFolderId { get; set; }

    public AgentToolConfig Clone()
    {
        var clone = (AgentToolConfig)MemberwiseClone();
        clone.AncestorIds = [.. AncestorIds];
        clone.AllowedAgentProfileIds = [.. AllowedAgentProfileIds];
        clone.ExtraFields = new Dictionary<string, string>(ExtraFields, StringComparer.Ordinal);
        return clone;
    }
}

public static class AgentToolMerge
{
    public static List<AgentToolConfig> Effective(
        IEnumerable<AgentToolConfig> defaults,
        IEnumerable<AgentToolConfig> customer)
    {
        // This is the same override-by-Id, Key-sorted merge as AgentSkillMerge.Effective, applied
        // to tools.
        var merged = defaults.ToList();
        foreach (var customized in customer)
        {
            var index = merged.FindIndex(tool => tool.Id == customized.Id);
            if (index >= 0)
            {
                merged[index] = customized;
            }
            else
            {
                merged.Add(customized);
            }
        }

        return merged
            .OrderBy(tool => tool.Key, StringComparer.InvariantCultureIgnoreCase)
            .ToList();
    }

    public static List<AgentToolConfig> ExpandTargets(
        IEnumerable<AgentToolConfig> tools,
        IEnumerable<Guid> targetIds)
    {
        // Target expansion works as for skills: own id or any ancestor id, empty Guids ignored,
        // and no targets gives an empty list.
        var targets = new HashSet<Guid>((targetIds ?? []).Where(id => id != Guid.Empty));
        return targets.Count == 0
            ? []
            : [.. tools.Where(tool => targets.Contains(tool.Id.Value)
                                      || tool.AncestorIds.Any(targets.Contains))];
    }
}

public class AiTextEditSettings
{
    public Guid? AgentProfileId { get; set; }
    public List<AiTextEditPromptConfig> Prompts { get; set; } = [];

    public AiTextEditSettings Clone()
    {
        // A new instance is built instead of using MemberwiseClone, so the prompt list and each
        // prompt in it are fresh copies.
        return new AiTextEditSettings
        {
            AgentProfileId = AgentProfileId,
            Prompts = Prompts.Select(prompt => prompt.Clone()).ToList()
        };
    }
}

public class AiTextEditPromptConfig
{
    public SettingsId Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; }
    public string Icon { get; set; }
    public string Instruction { get; set; }
    /// <summary>
    /// A prompt created without a value asks for one result.
    /// </summary>
    public int ResultCount { get; set; } = 1;
    public int SortOrder { get; set; }

    public AiTextEditPromptConfig Clone() => (AiTextEditPromptConfig)MemberwiseClone();
}

public class AiImageEditSettings
{
    public Guid? AgentProfileId { get; set; }

    public AiImageEditSettings Clone() => (AiImageEditSettings)MemberwiseClone();
}

public class AiGeneratorConfig
{
    public SettingsId Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; }
    public string Prompt { get; set; }
    public Guid? AgentProfileId { get; set; }
    public List<Guid> FieldTypeIds { get; set; } = [];
    public List<Guid> FieldIds { get; set; } = [];
    public List<AiGeneratorParameterConfig> Parameters { get; set; } = [];
    public int SortOrder { get; set; }

    public AiGeneratorConfig Clone()
    {
        // Each property is copied explicitly. The two Guid lists are rebuilt, and every parameter
        // is cloned, which in turn clones its options.
        return new AiGeneratorConfig
        {
            Id = Id,
            Key = Key,
            Label = Label,
            Description = Description,
            Icon = Icon,
            FieldTypeIds = [.. FieldTypeIds],
            FieldIds = [.. FieldIds],
            Prompt = Prompt,
            AgentProfileId = AgentProfileId,
            SortOrder = SortOrder,
            Parameters = Parameters.Select(parameter => parameter.Clone()).ToList()
        };
    }
}

public class AiGeneratorParameterConfig
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; }
    /// <summary>
    /// Parameters without a stated type default to "text".
    /// </summary>
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public string DefaultValue { get; set; }
    public string Instructions { get; set; }
    public List<AiGeneratorParameterOptionConfig> Options { get; set; } = [];
    public int? Rows { get; set; }
    public int SortOrder { get; set; }

    public AiGeneratorParameterConfig Clone()
    {
        var clone = (AiGeneratorParameterConfig)MemberwiseClone();
        clone.Options = Options.Select(option => option.Clone()).ToList();
        return clone;
    }
}

public class AiGeneratorParameterOptionConfig
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; }
    public string Label { get; set; }
    public int SortOrder { get; set; }

    public AiGeneratorParameterOptionConfig Clone() => (AiGeneratorParameterOptionConfig)MemberwiseClone();
}

public static class AiGeneratorMerge
{
    public static List<AiGeneratorConfig> Effective(IEnumerable<AiGeneratorConfig> shipped, IEnumerable<AiGeneratorConfig> customer)
    {
        var result = new List<AiGeneratorConfig>();
        var ids = new HashSet<Guid>();
        // Customer generators come first and win on a shared Id. Within each source the first
        // entry with a given Id is kept and later duplicates are dropped. For example, customer
        // [A, B] and shipped [B', C] yield [A, B, C]. No sorting is applied, and a null sequence
        // counts as empty.
        foreach (var generator in customer ?? [])
        {
            if (ids.Add(generator.Id.Value))
            {
                result.Add(generator);
            }
        }

        foreach (var generator in shipped ?? [])
        {
            if (ids.Add(generator.Id.Value))
            {
                result.Add(generator);
            }
        }

        return result;
    }
}
