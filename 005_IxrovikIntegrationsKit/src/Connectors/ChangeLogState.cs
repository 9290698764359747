namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The parts of a connector's status reply every transport decodes — the change journal's window: its oldest retained entry, its head, and
/// whether the connector keeps one at all. The status body stays the transport's own, so it may carry the connector's version and notes
/// beside these.
/// </summary>
/// <param name="OldestSeq">The oldest journal entry still retained; only a pull since here returns a continuation rather than a rescan.</param>
/// <param name="HeadSeq">The journal's current head, for telling a cursor that fell off the retained window from one that is simply current.</param>
/// <param name="Available">Whether the connector keeps a journal.</param>
public sealed record ChangeLogState(long? OldestSeq, long? HeadSeq, bool? Available = null);
