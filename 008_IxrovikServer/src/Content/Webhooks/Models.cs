using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>A burst of overlapping outside change: the rows os_outside_burst holds.</summary>
internal sealed record OutsideBurst(
    Guid BurstId, Guid SubscriptionId, string StoreId, string ResourceKind, string NativeId,
    Guid? ItemId,
    /// <summary>First active revision not already represented by a COLD compilation.</summary>
    RevisionIdentity FirstOutsideRevision,
    /// <summary>Newest known outside revision.</summary>
    RevisionIdentity LatestRevision,
    /// <summary>Last HOT comparison boundary or outside proof delivered for this burst.</summary>
    RevisionIdentity LastObservedRevision,
    IReadOnlyList<string> Actors, int LowerReads,
    DateTime LastDeliveredAtUtc, DateTime DeadlineUtc, DateTime StartedAtUtc,
    OutsideBurstState State, RevisionIdentity SettledRevision, bool SettledWithValues,
    string Reason, Guid? TemplateId = null, bool Untracked = false)
{
    /// <summary>Newest item revision known for the COLD evaluation boundary.</summary>
    public RevisionIdentity Known => Revisions.Latest(LatestRevision, LastObservedRevision);
}

/// <summary>One os_delivered row: what this side has outcome-confirmed.</summary>
internal sealed record DeliveredRevision(
    RevisionIdentity Revision, InboundChangeKind Kind, Guid SubscriptionId,
    string DeliveryKey, string NativeActor, DateTime ReceivedAtUtc, string Outcome);

/// <summary>One os_outside_outbox row: a predicted projection awaiting reconciliation.</summary>
internal sealed record OutsideOutboxRow(
    Guid BurstId, string StoreId, string OutsideEditJson, int Attempts, DateTime CreatedAtUtc);
