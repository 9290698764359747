using System;
using System.Collections.Generic;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Tells the agent's metafield editor which metafields are system-managed.
///
/// A system metafield is still an ordinary metafield — the agent can read it like
/// any other — but its value is owned by whatever wrote it, and the managing
/// service re-reads that value live. An agent edit would therefore be refused on
/// save or silently overwritten a few seconds later, and every agent that ever
/// tried it would record a failed edit. The editor surfaces refuse these fields
/// up front instead, naming the service that owns them.
/// </summary>
public interface IProtectedSystemFieldSource
{
    /// <summary>Metafield ids to refuse agent writes to.</summary>
    IEnumerable<Guid> FieldIds { get; }

    /// <summary>
    /// True when the name shape alone says the field is owned — the Store Trigger
    /// fields, so a scanner run on a host that does not host that service still
    /// cannot be talked into editing one.
    /// </summary>
    bool IsProtectedName(string? fieldName);
}
