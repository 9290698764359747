#nullable disable
using System;
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for referrer counts: the open page and the items to count referrers of.</summary>
[PreserveNames]
public class GetReferrerCountsRequest
{
    public ItemDescriptor Page { get; set; }
    public List<Guid> Ids { get; set; }
}
