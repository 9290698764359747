using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.AiSearch;

/// <summary>One row of _embedding_generation, as seen at an instant.</summary>
public sealed class GenerationRow
{
    /// <summary>Pairs a generation number with its status at an instant.</summary>
    public GenerationRow(int generationId, string status)
    {
        GenerationId = generationId;
        Status = status;
    }

    /// <summary>
    /// The generation number. Higher means newer.
    /// </summary>
    public int GenerationId { get; }

    /// <summary>The generation's status as of the snapshot, "active" or "building".</summary>
    public string Status { get; }
}

/// <summary>
/// What the table's two openings looked like at one instant: the highest
/// active generation, and the highest building generation.
/// </summary>
public sealed class GenerationSelection
{
    /// <summary>Pairs the highest active generation with the highest building one.</summary>
    public GenerationSelection(int? activeId, int? buildingId)
    {
        ActiveId = activeId;
        BuildingId = buildingId;
    }

    /// <summary>The highest active generation at the snapshot, or null while none is serving.</summary>
    public int? ActiveId { get; }

    /// <summary>The highest building generation at the snapshot, or null while no rebuild runs.</summary>
    public int? BuildingId { get; }

    /// <summary>
    /// True while no row carries either status.
    /// </summary>
    public bool IsLegacyFallback => ActiveId == null && BuildingId == null;

    /// <summary>
    /// The generations an embedding may target: the active generation, and
    /// the building one when it differs from it.
    /// </summary>
    public IReadOnlyList<int> TargetIds
    {
        // Holds 0, 1 or 2 ids, active first. Example: active 4 and building 4 give [4]; active 4
        // and building 5 give [4, 5].
        get
        {
            var ids = new List<int>();
            if (ActiveId is not null) { ids.Add(ActiveId.Value); }
            if (BuildingId is not null && BuildingId != ActiveId) { ids.Add(BuildingId.Value); }
            return ids;
        }
    }

    /// <summary>
    /// The serving opening composed with the building one, encoded as a short
    /// string. Legacy is its own value, never the token a composition could
    /// produce.
    /// </summary>
    public string Epoch => IsLegacyFallback
        ? "legacy"
        : "active:" + ActiveId + "|building:" + BuildingId;
}

/// <summary>How the serving opening moved between a batch's snapshot and the current rows.</summary>
public sealed class GenerationChange
{
    /// <summary>Pairs the epoch-moved flag with the batch's generations that no longer exist.</summary>
    public GenerationChange(bool changed, IReadOnlyList<int> orphanedGenerationIds)
    {
        Changed = changed;
        OrphanedGenerationIds = orphanedGenerationIds;
    }

    /// <summary>True when the serving epoch moved between the snapshots.</summary>
    public bool Changed { get; }

    /// <summary>
    /// The batch's target generations that have no row in the current table.
    /// </summary>
    public IReadOnlyList<int> OrphanedGenerationIds { get; }
}

/// <summary>
/// The one place the serving opening is decided from committed rows, so
/// reads and writes cannot disagree about what is active.
/// </summary>
public static class GenerationSnapshotPolicy
{
    /// <summary>The _embedding_generation status value for a generation serving queries.</summary>
    public const string ActiveStatus = "active";

    /// <summary>The _embedding_generation status value for a generation a rebuild is still filling.</summary>
    public const string BuildingStatus = "building";

    /// <summary>Reads the serving opening off a set of generation rows.</summary>
    public static GenerationSelection Select(IEnumerable<GenerationRow> rows)
    {
        // Null rows are dropped here, so HighestWithStatus never has to check for them.
        var all = (rows ?? Enumerable.Empty<GenerationRow>()).Where(r => r != null).ToList();
        return new GenerationSelection(HighestWithStatus(all, ActiveStatus), HighestWithStatus(all, BuildingStatus));
    }

    /// <summary>
    /// Maps a batch's target generation set onto the current table as one
    /// unit: whether the epoch moved, and which of the batch's target
    /// generations the current table no longer contains.
    /// </summary>
    public static GenerationChange Compare(GenerationSelection batchSelection, IEnumerable<GenerationRow> currentRows)
    {
        if (batchSelection == null) { throw new ArgumentNullException(nameof(batchSelection)); }
        var current = (currentRows ?? Enumerable.Empty<GenerationRow>()).Where(r => r != null).ToList();
        // Both epochs are built by the same rule, so a change to either opening, or a move into or
        // out of legacy, counts as a move.
        var changed = !string.Equals(batchSelection.Epoch, Select(current).Epoch, StringComparison.Ordinal);
        var existing = new HashSet<int>(current.Select(r => r.GenerationId));
        // Only a missing row makes an id orphaned. A row whose status has changed is still present
        // and is not listed.
        var orphaned = batchSelection.TargetIds.Where(id => !existing.Contains(id)).ToList();
        return new GenerationChange(changed, orphaned);
    }

    // null when no row carries this status - the comparison reads a null
    // epoch as "that opening is not serving".
    private static int? HighestWithStatus(IEnumerable<GenerationRow> rows, string status)
    {
        // Status matching ignores case, so "Active" and "active" count alike. Rows with any other
        // status are ignored.
        var matching = rows.Where(r => string.Equals(r.Status, status, StringComparison.OrdinalIgnoreCase)).ToList();
        return matching.Count == 0 ? (int?)null : matching.Max(r => r.GenerationId);
    }
}
