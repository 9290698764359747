using System;

namespace Ixrovik.Models;

/// <summary>
/// Response of <c>Generic/UploadImage</c>: either an error
/// (<see cref="Success"/> false, <see cref="Message"/> populated),
/// a replace prompt (<see cref="RequiresReplaceConfirmation"/> true,
/// with <see cref="ExistingId"/> and <see cref="ExistingName"/>), or a
/// completed import (<see cref="Id"/> populated).
/// </summary>
[PreserveNames]
public class UploadImageResponse
{
    /// <summary>
    /// Only one outcome applies per response, so check RequiresReplaceConfirmation before reading
    /// Id.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; }
    public Guid? Id { get; set; }
    public bool RequiresReplaceConfirmation { get; set; }
    /// <summary>
    /// True when an existing image was overwritten.
    /// </summary>
    public bool Replaced { get; set; }
    public Guid? ExistingId { get; set; }
    public string ExistingName { get; set; }
}
