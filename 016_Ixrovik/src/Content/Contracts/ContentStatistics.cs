namespace Ixrovik.Content.Contracts;

/// <summary>
/// An item's creation and authorship stamps. Every field is optional; a
/// store states only what it keeps.
/// </summary>
public sealed class ContentStatistics
{
    public ContentStatistics(
        DateTime? created = null,
        DateTime? updated = null,
        string? createdBy = null,
        string? updatedBy = null)
    {
        Created = UtcOrNull(created, nameof(created));
        Updated = UtcOrNull(updated, nameof(updated));
        CreatedBy = NonBlank(createdBy);
        UpdatedBy = NonBlank(updatedBy);
    }

    /// <summary>When the item was created, in UTC, when the store says.</summary>
    public DateTime? Created { get; }

    /// <summary>When the item was last updated, in UTC, when the store says.</summary>
    public DateTime? Updated { get; }

    /// <summary>The creating user's name, or <c>null</c>.</summary>
    public string? CreatedBy { get; }

    /// <summary>The most recent author's name, or <c>null</c>.</summary>
    public string? UpdatedBy { get; }

    /// <summary>True when the store has nothing to say about the item.</summary>
    public bool IsEmpty =>
        Created is null && Updated is null && CreatedBy is null && UpdatedBy is null;

    private static DateTime? UtcOrNull(DateTime? value, string parameter)
    {
        if (value is null) return null;

        // Both kinds of stated zone are kept as UTC. Unspecified throws, because it could be read
        // either as local time or as UTC.
        return value.Value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.Value.ToUniversalTime(),
            _ => throw new ArgumentException(
                "A bookkeeping instant states its zone; an unspecified one is two answers.",
                parameter)
        };
    }

    /// <summary>A blank name names no person.</summary>
    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
