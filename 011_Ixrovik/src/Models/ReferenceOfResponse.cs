using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// Grid RefCount "In use by N" response: the referrers of an item, each
/// paired with its reference string.
/// </summary>
[PreserveNames]
public class ReferenceOfResponse
{
    /// <summary>
    /// One entry per referrer.
    /// </summary>
    public List<PickedReferenceDto> References { get; set; }
}

/// <summary>
/// One referrer id plus its reference string.
/// </summary>
[PreserveNames]
public class PickedReferenceDto
{
    public string Id { get; set; }
    public string Reference { get; set; }
}
