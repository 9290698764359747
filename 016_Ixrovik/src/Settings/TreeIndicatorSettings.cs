using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings;

public class TreeIndicatorConfig
{
    // Persistence — not a member of the value. It is navigation for recursion/store
    // bookkeeping, serialised onto the entity instead of the JSON.
    public SettingsId Id { get; set; }

    /// <summary>Stable identifier (e.g. "A4617"); unique within the settings document.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Qualified provider type resolved through the host's INamingService.</summary>
    public string ProviderType { get; set; } = string.Empty;

    /// <summary>Operator-facing name, rendered by the backoffice section and the status report.</summary>
    public string? Label { get; set; }

    /// <summary>Font Awesome icon id (leading "fa-" is tolerated).</summary>
    public string? Icon { get; set; }

    /// <summary>Severity tie-break — higher sorts first when several indicators claim one node.</summary>
    public int Priority { get; set; } = 50;

    /// <summary>Toggled off by the operator without losing the configuration.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Restrict the indicator to these languages. Empty means "every language", matching the pre-settings
    /// behaviour for invariant content.
    /// </summary>
    public List<Guid> LanguageIds { get; set; } = new();

    /// <summary>Leave the node alone outside the request's own culture.</summary>
    public bool CurrentLanguageOnly { get; set; }

    /// <summary>
    /// MemberwiseClone shares reference fields, so LanguageIds is copied to keep the clone's list
    /// independent; the strings are immutable and can stay shared.
    /// </summary>
    public TreeIndicatorConfig Clone()
    {
        TreeIndicatorConfig c = (TreeIndicatorConfig)MemberwiseClone();
        c.LanguageIds = new List<Guid>(LanguageIds);
        return c;
    }
}

/// <summary>
/// Customer-over-default merge by Key (case-insensitive). A customer entry whose key matches a default REPLACES
/// that default; otherwise it APPENDS. Defaults with no matching key always apply.
/// </summary>
public static class TreeIndicatorMerge
{
    public static List<TreeIndicatorConfig> Effective(
        IEnumerable<TreeIndicatorConfig> defaults,
        IEnumerable<TreeIndicatorConfig> customer)
    {
        // The default order is kept: a replaced entry takes the default's slot, and new keys go to
        // the end.
        List<TreeIndicatorConfig> result = defaults.ToList();

        foreach (TreeIndicatorConfig customized in customer)
        {
            // Duplicate customer keys collapse, because a later duplicate replaces the earlier one
            // already in result, so the last one wins. Example: defaults [A, B] with customer [b,
            // C, c] gives [A, c, C].
            int existing = result.FindIndex(indicator =>
                string.Equals(indicator.Key, customized.Key, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                // The whole default is replaced, not merged field by field, so any property the
                // customer entry omits takes its own default, not the stock value.
                result[existing] = customized;
            }
            else
            {
                result.Add(customized);
            }
        }

        return result;
    }
}
