namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>What the people booked to happen later on the item's head, as the store states it (§28).</summary>
/// <remarks>
/// A store that cannot enumerate what it booked refuses with the reason the person should read; a refusal states none of
/// the three scopes and an empty list. A listing states at least one of the scopes, and the person can cancel only what is
/// listed, so the listing has to be complete over the scopes a store states.
/// </remarks>
public sealed class ContentPublicationSchedules
{
    /// <summary>
    /// Only the refusal path reaches this constructor with None; the public listing constructor
    /// always goes through StatedScopes.
    /// </summary>
    ContentPublicationSchedules(PublicationScheduleScopes scopes, IReadOnlyList<ContentPublicationSchedule> pending, string? refusalReason)
    {
        Scopes = scopes;
        Pending = pending;
        RefusalReason = refusalReason;
    }

    /// <summary>A listing over the stated scopes; strictly ordered, each booking its own key.</summary>
    public ContentPublicationSchedules(PublicationScheduleScopes scopes, IEnumerable<ContentPublicationSchedule> pending)
        : this(StatedScopes(scopes), Ordered(pending), null)
    {
    }

    static PublicationScheduleScopes StatedScopes(PublicationScheduleScopes scopes)
    {
        // The mask leaves only the three scope bits, so None or any bit beyond them throws; a
        // scope set of Live | Deleting passes, Live | 8 does not.
        if (scopes is PublicationScheduleScopes.None || (scopes & ~PublicationScheduleScopes.All) != 0)
            throw new ArgumentOutOfRangeException(nameof(scopes), "A store that books states at least one of the three scopes.");
        return scopes;
    }

    /// <summary>
    /// Nulls and duplicate keys throw instead of being dropped, because the person can cancel only
    /// what is listed and a silent drop would hide a booking.
    /// </summary>
    static IReadOnlyList<ContentPublicationSchedule> Ordered(IEnumerable<ContentPublicationSchedule> pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        var list = new List<ContentPublicationSchedule>();
        foreach (var item in pending)
        {
            if (item is null) throw new ArgumentException("A pending booking cannot be null.", nameof(pending));
            list.Add(item);
        }

        // Keys are compared ordinally, so "a" and "A" are two bookings.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in list)
            if (!seen.Add(item.Key))
                throw new ArgumentException("Each pending booking has its own key.", nameof(pending));
        // Ties on the instant fall back to the ordinal key, so two bookings at the same moment
        // always list in one order whatever order the store gave them.
        list.Sort(static (left, right) => {
            var compare = left.At.CompareTo(right.At);
            return compare is not 0 ? compare : string.CompareOrdinal(left.Key, right.Key);
        });
        return list.AsReadOnly();
    }

    /// <summary>The store cannot state the queue; the reason is the person's to read.</summary>
    public static ContentPublicationSchedules Refused(string reason) =>
        new(PublicationScheduleScopes.None, new List<ContentPublicationSchedule>().AsReadOnly(), ContentArguments.Required(reason, nameof(reason)));

    public bool IsRefused => RefusalReason is not null;
    public string? RefusalReason { get; }
    public PublicationScheduleScopes Scopes { get; }
    public IReadOnlyList<ContentPublicationSchedule> Pending { get; }
}
