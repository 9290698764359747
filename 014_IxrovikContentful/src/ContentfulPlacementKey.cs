using System.Globalization;

namespace Ixrovik.Contentful;

/// <summary>
/// The key one placement of a block on a page is addressed by. An entry's first placement on the
/// page is keyed by the entry's item id alone; a later one also names its slot and which copy of
/// the entry in that slot it is (0 for the first there), so every link on the page has a key of
/// its own.
/// </summary>
internal sealed record ContentfulPlacementKey(Guid Entry, string? SlotKey, int Occurrence)
{
    // The slot key goes last, so it may hold the separator itself.
    private const char Separator = '|';

    /// <summary>True for the entry's first placement on the page.</summary>
    public bool IsFirst => SlotKey is null;

    /// <summary>The key of an entry's first placement on the page.</summary>
    public static string First(Guid entry) => ContentfulIds.Format(entry);

    /// <summary>The key of a later placement: the slot it sits in and its copy index there.</summary>
    public static string Later(Guid entry, string slotKey, int occurrence)
    {
        ArgumentException.ThrowIfNullOrEmpty(slotKey);
        ArgumentOutOfRangeException.ThrowIfNegative(occurrence);
        return ContentfulIds.Format(entry) + Separator
            + occurrence.ToString(CultureInfo.InvariantCulture) + Separator + slotKey;
    }

    /// <summary>Reads a key; null for text that is not one.</summary>
    public static ContentfulPlacementKey? TryParse(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var parts = key.Split(Separator, 3);
        if (ContentfulIds.TryParse(parts[0]) is not { } entry) return null;
        if (parts.Length == 1) return new ContentfulPlacementKey(entry, null, 0);
        if (parts.Length != 3 || parts[2].Length == 0
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var occurrence))
            return null;
        return new ContentfulPlacementKey(entry, parts[2], occurrence);
    }

    /// <summary>The entry a key names; null for text that is not a key.</summary>
    public static Guid? EntryOf(string? key) => TryParse(key)?.Entry;
}
