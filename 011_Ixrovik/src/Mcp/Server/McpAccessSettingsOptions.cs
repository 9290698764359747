using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Settings;

namespace Ixrovik.Mcp.Server;

/// <summary>
/// The picker data the MCP access page renders: the stored tools with the folders
/// that lead to them, every skill, and the site's role names.
/// </summary>
[PreserveNames]
public sealed class McpAccessSettingsOptions
{
    /// <summary>
    /// Folders and tools together in tree order: a folder precedes its descendants.
    /// Only the folders that lead to a stored tool are sent, capped with the tools.
    /// </summary>
    public List<McpToolOption> Tools { get; set; } = new();
    public List<McpSkillOption> Skills { get; set; } = new();
    public List<string> Roles { get; set; } = new();
}

[PreserveNames]
public sealed class McpToolOption
{
    public System.Guid Id { get; set; } // a folder id for container rows, a tool id for tools
    /// <summary>The enclosing folder row's id on the page; null at the top level.</summary>
    public System.Guid? ParentId { get; set; }
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? FunctionName { get; set; }
    public bool HiddenFromMcp { get; set; }
    /// <summary>The tool's function is on the verified read-only list.</summary>
    public bool VerifiedRead { get; set; }
}

[PreserveNames]
public sealed class McpSkillOption
{
    public System.Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool Disabled { get; set; }
}

public static class McpAccessSettingsOptionsReader
{
    /// <summary>
    /// The picker's cap on folder and tool rows.
    /// </summary>
    public const int MaxToolOptions = 2000;

    /// <summary>
    /// <paramref name="toolFolders"/> carries every stored folder as
    /// (id, parent folder id, name), empty folders included.
    /// </summary>
    public static McpAccessSettingsOptions Read(
        IEnumerable<AgentToolConfig> tools,
        IEnumerable<AgentSkillConfig> skills,
        IEnumerable<(System.Guid Id, System.Guid? ParentId, string? Name)> toolFolders,
        System.Func<IEnumerable<string>?> roles)
    {
        var options = new McpAccessSettingsOptions();
        // Tools without an id are dropped, because every row needs an id for the page tree.
        var toolList = (tools ?? System.Linq.Enumerable.Empty<AgentToolConfig>()).Where(tool => tool is not null && !tool.Id.IsEmpty).ToList();
        // Duplicate folder ids keep their first entry, so ToDictionary never throws on repeated
        // rows.
        var folders = (toolFolders ?? System.Linq.Enumerable.Empty<(System.Guid, System.Guid?, string?)>()).Where(folder => folder.Id != System.Guid.Empty)
            .GroupBy(folder => folder.Id).Select(group => group.First()).ToDictionary(folder => folder.Id);

        // The ancestor chain of every tool's folder closes the set, so only folders that
        // lead to a stored tool reach the page.
        var used = new System.Collections.Generic.HashSet<System.Guid>();
        foreach (var tool in toolList)
        {
            // A parent id missing from folders ends the walk, so that tool gets no folder row.
            var current = ToolParent(tool, folders);
            // used.Add stops the walk at the first folder already seen, so a shared ancestor chain
            // is walked only once and a parent cycle cannot loop forever.
            while (current is { } id && folders.ContainsKey(id) && used.Add(id))
            {
                current = folders[id].ParentId;
            }
        }

        // Emit tree order: a folder precedes its descendants, tools sort under their folder.
        var emitted = new System.Collections.Generic.HashSet<System.Guid>();
        void EmitFolder(System.Guid id)
        {
            // The cap is checked on entry and again after the parents are emitted, because the
            // recursive parent calls can use up the remaining slots.
            if (emitted.Contains(id) || options.Tools.Count >= MaxToolOptions) { return; }
            var folder = folders[id];
            // A parent outside the used set is never emitted, so such a folder is shown at the top
            // level.
            var parent = folder.ParentId is { } p && used.Contains(p) ? folder.ParentId : null;
            if (parent is { } pid) { EmitFolder(pid); }
            // emitted.Add fails if a parent cycle has already emitted this folder during the
            // recursion, which prevents a duplicate row.
            if (!emitted.Add(id) || options.Tools.Count >= MaxToolOptions) { return; }
            options.Tools.Add(new McpToolOption
            {
                Id = id,
                ParentId = parent,
                Name = folder.Name,
                DisplayName = folder.Name
            });
        }

        foreach (var tool in toolList.OrderBy(tool => tool.Key, System.StringComparer.OrdinalIgnoreCase))
        {
            var parent = ToolParent(tool, folders);
            if (parent is { } pid && used.Contains(pid)) { EmitFolder(pid); }
            // When the cap is reached, the remaining tools are cut off, since they are taken in
            // key order.
            if (options.Tools.Count >= MaxToolOptions) { break; }
            var functionName = string.IsNullOrWhiteSpace(tool.FunctionName) ? null : tool.FunctionName!.Trim();
            options.Tools.Add(new McpToolOption
            {
                Id = tool.Id!.Value,
                ParentId = parent is { } p0 && emitted.Contains(p0) ? parent : null,
                Name = tool.Key,
                DisplayName = string.IsNullOrWhiteSpace(tool.Label) ? tool.Key : tool.Label,
                FunctionName = functionName,
                HiddenFromMcp = tool.HiddenFromMcp,
                VerifiedRead = functionName is not null && McpToolPolicy.VerifiedReadFunctions.Contains(functionName)
            });
        }

        options.Skills = (skills ?? System.Linq.Enumerable.Empty<AgentSkillConfig>())
            .Where(skill => skill is not null && !skill.Id.IsEmpty)
            .OrderBy(skill => skill.Key, System.StringComparer.OrdinalIgnoreCase)
            .Select(skill => new McpSkillOption
            {
                Id = skill.Id!.Value,
                Name = skill.Key,
                Description = skill.Description,
                Disabled = skill.Disabled
            })
            .ToList();
        // A failure in the role source leaves an empty role list rather than failing the whole
        // page.
        try
        {
            options.Roles = (roles?.Invoke() ?? System.Linq.Enumerable.Empty<string>())
                .Where(role => !string.IsNullOrWhiteSpace(role))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(role => role, System.StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (System.Exception)
        {
            options.Roles = new List<string>();
        }
        return options;
    }

    /// <summary>
    /// The folder a tool lives in: its stored FolderId, else the last ancestor id.
    /// </summary>
    private static System.Guid? ToolParent(AgentToolConfig tool, System.Collections.Generic.IDictionary<System.Guid, (System.Guid Id, System.Guid? ParentId, string? Name)> folders)
    {
        // A stored FolderId wins; otherwise the last entry of AncestorIds is taken as the nearest
        // folder.
        if (tool.FolderId is { } folderId && !folderId.IsEmpty) { return folderId.Value; }
        var ancestors = tool.AncestorIds ?? new List<System.Guid>();
        return ancestors.Count > 0 ? ancestors[ancestors.Count - 1] : ((System.Guid?)null);
    }
}
