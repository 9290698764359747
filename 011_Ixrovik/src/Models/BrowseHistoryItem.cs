/*
 * Records one visit to an item: its store, version, id, optional language, path, display name and
 * when it was visited.
 */
using System;

namespace Ixrovik.Models;

[PreserveNames]
public class BrowseHistoryItem
{
    public string Store { get; set; }
    public int Version { get; set; }
    public string ItemId { get; set; }
    public string? Language { get; set; }
    public string Path { get; set; }
    public string ItemName { get; set; }
    public DateTime VisitedAt { get; set; }
}
