using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings;

public class WorkspaceConfig
{
    // Persistence — not a member of the value. It is navigation for recursion/store
    // bookkeeping, serialised onto the entity instead of the JSON.
    public SettingsId Id { get; set; }

    /// <summary>Workspace identifier; the navigation link a section switches on ("mine", "document-types", ...).</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Zero for the stock workspaces, so a site of only its own workspaces sorts amongst itself.</summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Sidebar view aliases, stock and customer-owned. The payload is opaque — the view that binds a view alias is
    /// the only thing that ever reads it.
    /// </summary>
    public List<string> Sidebars { get; set; } = new();

    /// <summary>
    /// Sidebars is copied for the same reason as the tree-indicator clone: MemberwiseClone would
    /// otherwise share the list.
    /// </summary>
    public WorkspaceConfig Clone()
    {
        WorkspaceConfig c = (WorkspaceConfig)MemberwiseClone();
        c.Sidebars = new List<string>(Sidebars);
        return c;
    }
}

/// <summary>
/// The customer's own workspaces when there are any, the defaults otherwise. A workspace is an editor's whole
/// navigation landscape, so unlike the per-key tree indicators a customer's list replaces the stock one rather
/// than extending it — otherwise the stock workspaces could never be removed.
/// </summary>
public static class WorkspaceMerge
{
    public static List<WorkspaceConfig> Effective(
        IEnumerable<WorkspaceConfig> defaults,
        IReadOnlyList<WorkspaceConfig>? customer)
    {
        // Both a null and an empty customer list fall back to the defaults, so the stock
        // workspaces can never be removed down to zero.
        IEnumerable<WorkspaceConfig> chosen = customer is { Count: > 0 } ? customer : defaults;

        // The Key tiebreak makes the order deterministic when SortOrder values are equal.
        return chosen
            .OrderBy(workspace => workspace.SortOrder)
            .ThenBy(workspace => workspace.Key, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
