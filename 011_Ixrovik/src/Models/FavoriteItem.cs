/*
 * Holds the same item coordinates as a browse-history entry, plus an integer Priority and a
 * creation time in place of a visit time.
 */
using System;

namespace Ixrovik.Models;

[PreserveNames]
public class FavoriteItem
{
    public string Store { get; set; }
    public int Version { get; set; }
    public string ItemId { get; set; }
    public string? Language { get; set; }
    public string Path { get; set; }
    public string ItemName { get; set; }
    public int Priority { get; set; }
    public DateTime CreatedDate { get; set; }
}
