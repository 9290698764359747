#nullable disable
using System;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for taking a field lock.</summary>
[PreserveNames]
public class LockFieldRequest
{
    /// <summary>
    /// The session that will own the lock.
    /// </summary>
    public Guid SessionId { get; set; }
    public ItemDescriptor Item { get; set; }
    public Guid FieldId { get; set; }
}
