using System;
using System.Collections.Generic;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// What the data source reported about one edit, in the host's terms: the item in the store's identity and the
/// available before and after values of every changed storage row. <see cref="WithheldReason"/> is set when the
/// provider could not supply trusted facts.
/// </summary>
public sealed class OutsideEdit
{
    /// <summary>The store that supplied the observation.</summary>
    public string StoreId { get; set; } = string.Empty;
    /// <summary>The resource kind in the store's vocabulary.</summary>
    public string ResourceKind { get; set; } = string.Empty;
    /// <summary>The item in the store's own identity.</summary>
    public string NativeId { get; set; } = string.Empty;
    /// <summary>
    /// BurstId, ItemId and the flags below have no guard here; they default to Guid.Empty and false
    /// until the provider sets them.
    /// </summary>
    public Guid BurstId { get; set; }
    public Guid ItemId { get; set; }
    public string ItemName { get; set; }
    /// <summary>The language of the edit, as the store names it, empty where it names none.</summary>
    public string Locale { get; set; } = string.Empty;
    /// <summary>The item's name as the store knows it.</summary>
    public string SourceName { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    /// <summary>Whoever the store names as having made the edit.</summary>
    public List<OutsideEditActor> Actors { get; set; } = [];
    public bool ValuesKnown { get; set; }
    public bool SourceUnconfirmed { get; set; }
    /// <summary>The revision the store observed before this capture; empty where this provider does not supply it.</summary>
    public string FirstRevision { get; set; } = string.Empty;
    /// <summary>The revision the store observed at the end of the capture; empty where this provider does not supply it.</summary>
    public string SettledRevision { get; set; } = string.Empty;
    /// <summary>
    /// Rows that come from one native edit share a Segment value.
    /// </summary>
    public List<OutsideFieldChange> Changes { get; set; } = [];
    /// <summary>Present when the history is real but the values could not be trusted.</summary>
    public string WithheldReason { get; set; }
    public Guid? TemplateId { get; set; }
    public bool Untracked { get; set; }

    /// <summary>The only actor, when exactly one is named and linked to a subject; null otherwise.</summary>
    public OutsideEditActor SingleLinkedPerson()
        => Actors.Count != 1 || string.IsNullOrWhiteSpace(Actors[0].SubjectId) ? null : Actors[0];
}

/// <summary>One person who made the value change.</summary>
public sealed class OutsideEditActor
{
    /// <summary>How the store names whoever made the edit.</summary>
    public string NativeActor { get; set; }
    /// <summary>The attribution the operator's account earns here; null when there is none.</summary>
    public string SubjectId { get; set; }
    /// <summary>The store's name for the person in a human form.</summary>
    public string UserName { get; set; }
}

/// <summary>One observed value after and before, keyed on the stable field identity and carrying the raw identified values.</summary>
public sealed class OutsideFieldChange
{
    /// <summary>The locale the row was observed at.</summary>
    public string Locale { get; set; } = string.Empty;
    /// <summary>The store's field identity. Empty when the store named no field for the row.</summary>
    public string FieldId { get; set; } = string.Empty;
    /// <summary>The store's catalogue identity for the field.</summary>
    public Guid ContractFieldId { get; set; }
    /// <summary>The store's name for the field.</summary>
    public string FieldName { get; set; }
    /// <summary>The store's type key for the field.</summary>
    public string FieldType { get; set; }
    public string Before { get; set; }
    public string After { get; set; }
    /// <summary>Identifies the write statement that changed this output. Only rows changed by one native edit share a segment.</summary>
    public int Segment { get; set; }
}

/// <summary>The outcome of recording one observed edit in the operator's current renders.</summary>
public sealed class OutsideEditRecordResult
{
    public List<OutsideTriggerTargetResult> Targets { get; set; } = [];
    public OutsideHistoryOutcome History { get; set; }
    public string Detail { get; set; }

    /// <summary>Done when the history did not fail and every target reports a terminal state.</summary>
    public bool IsComplete()
        => History != OutsideHistoryOutcome.Failed
            && System.Linq.Enumerable.All(Targets, target => IsDone(target.Status));

    /// <summary>
    /// These five statuses are terminal. Any other status, including a newly added enum member,
    /// keeps the result incomplete until it is listed here.
    /// </summary>
    static bool IsDone(OutsideTriggerTargetStatus status)
        => status == OutsideTriggerTargetStatus.Queued
            || status == OutsideTriggerTargetStatus.AlreadyQueued
            || status == OutsideTriggerTargetStatus.Filtered
            || status == OutsideTriggerTargetStatus.Skipped
            || status == OutsideTriggerTargetStatus.Coalesced;
}

/// <summary>One active render that evaluated the before and after system contexts.</summary>
public sealed class OutsideTriggerTargetResult
{
    public string Target { get; set; } = string.Empty;
    public OutsideTriggerTargetStatus Status { get; set; }
    public string Detail { get; set; }
}
