/*
 * Holds one skill's configuration: its identity, disabled flag, description and instruction text,
 * permitted agent profile ids, extra tool names, content and filesystem allowances, providers and
 * required capabilities.
 */
namespace Ixrovik.Ai;

using System;
using System.Collections.Generic;

public class AgentSkillDefinition
{
    public Guid Id { get; set; }

    /// <summary>
    /// Strings use null! to stay non-nullable without a real default, while the lists start empty.
    /// </summary>
    public string Name { get; set; } = null!;

    public bool Disabled { get; set; }

    public string Description { get; set; } = null!;

    public string Instructions { get; set; } = null!;

    public List<Guid> AllowedAgentProfileIds { get; set; } = new();

    public List<string> AdditionalAllowedTools { get; set; } = new();

    public List<ContentAllowanceDefinition> ContentAllowances { get; set; } = new();

    public List<FilesystemAllowanceDefinition> FilesystemAllowances { get; set; } = new();

    public List<string> Providers { get; set; } = new();

    public List<string> RequiredCapabilities { get; set; } = new();
}
