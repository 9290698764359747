/*
 * A scheduled action on one entry; IsPending is true only while Status exactly and
 * case-sensitively equals "scheduled".
 */
namespace Ixrovik.Contentful.Cma;

public sealed record CmaScheduledAction(string Id, string EntryId,
    CmaScheduledActionKind Action, DateTimeOffset ScheduledFor, string Status, int Version)
{
    public const string Scheduled = "scheduled";
    public const string Canceled = "canceled";

    public bool IsPending => string.Equals(Status, Scheduled, StringComparison.Ordinal);
}
