namespace Ixrovik.Settings;

/// <summary>
/// Finds the reviewer group mapped to an item or its nearest mapped ancestor.
/// </summary>
public static class ReviewerSettingsResolution
{
    /// <summary>
    /// The group of the first item in <paramref name="lineage"/> (the item, then its ancestors
    /// nearest first) that a mapping names in <paramref name="storeId"/>; null when none is mapped.
    /// Stores compare ordinally.
    /// </summary>
    public static Guid? ResolveGroupId(IReadOnlyList<ReviewerMappingConfig> mappings, string storeId, IReadOnlyList<Guid> lineage)
    {
        if (mappings == null || lineage == null) return null;
        foreach (var itemId in lineage)
        {
            var mapping = mappings.FirstOrDefault(candidate => candidate != null
                && candidate.TargetSubtreeId == itemId
                && string.Equals(candidate.TargetStore, storeId, StringComparison.Ordinal));
            if (mapping != null) return mapping.ReviewerGroupId;
        }
        return null;
    }
}
