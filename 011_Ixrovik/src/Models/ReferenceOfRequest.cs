#nullable disable
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Request body for the references of picked ids: the item whose field holds the picks, the
/// reference kind (Entry or Asset) and the ids.
/// </summary>
[PreserveNames]
public class ReferenceOfRequest
{
    public ItemDescriptor Item { get; set; }
    public string Kind { get; set; }
    public List<string> Ids { get; set; }
}
