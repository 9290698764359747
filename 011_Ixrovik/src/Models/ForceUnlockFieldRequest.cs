#nullable disable
using System;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for force-removing another session's lock.</summary>
[PreserveNames]
public class ForceUnlockFieldRequest
{
    /// <summary>
    /// The session whose lock is removed, not the caller's own.
    /// </summary>
    public Guid SessionIdToUnlock { get; set; }
    public ItemDescriptor Item { get; set; }
    public Guid FieldId { get; set; }
}
