using Ixrovik.Integrations.Kit.Connectors;

namespace Ixrovik.Integrations.Kit.Preview;

/// <summary>
/// The refusals a CMS gave about a linked subject itself, remembered per subject and link incarnation so the person
/// is told at once instead of the CMS being asked again. A relink is a new incarnation and starts with none; each
/// refusal is kept in a bounded, expiring <see cref="RecentNotes{TKey,TValue}"/>, so a refusal the CMS has since
/// lifted ends on its own.
/// </summary>
public sealed class SubjectRefusals
{
    /// <summary>The default number of refusals remembered.</summary>
    public const int DefaultCapacity = 4096;
    /// <summary>The default time a refusal is remembered.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

    private readonly RecentNotes<(string Subject, long Incarnation), string> _refusals;

    public SubjectRefusals(TimeProvider? time = null, int capacity = DefaultCapacity, TimeSpan? lifetime = null)
        => _refusals = new RecentNotes<(string, long), string>(capacity, lifetime ?? DefaultLifetime, time);

    /// <summary>Remembers <paramref name="refusal"/> for the subject under <paramref name="incarnation"/>; the newest refusal wins.</summary>
    public void Refuse(string subjectId, long incarnation, string refusal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(refusal);
        _refusals.Note((subjectId, incarnation), refusal);
    }

    /// <summary>The refusal remembered for the subject under <paramref name="incarnation"/>, or null.</summary>
    public string? Of(string subjectId, long incarnation) =>
        _refusals.TryGet((subjectId, incarnation), out var refusal) ? refusal : null;

    /// <summary>Forgets every remembered refusal, so each subject is asked again.</summary>
    public void Clear()
    {
        foreach (var refusal in _refusals.Snapshot()) _refusals.Remove(refusal.Key);
    }
}
