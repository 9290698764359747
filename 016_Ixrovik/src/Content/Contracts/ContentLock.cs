namespace Ixrovik.Content.Contracts;

/// <summary>
/// A lock held on an item: who holds it and, when the store says, when it
/// was taken.
/// </summary>
public sealed class ContentLock
{
    public ContentLock(string holder, DateTimeOffset? acquiredUtc = null)
    {
        // Null, empty and whitespace-only holders are all refused; a lock with no holder is not a
        // lock.
        if (string.IsNullOrWhiteSpace(holder))
            throw new ArgumentException(
                "A held lock names its holder.",
                nameof(holder));

        Holder = holder;
        // The instant is normalised to UTC, so two stamps taken in different offsets compare
        // equal.
        AcquiredUtc = acquiredUtc?.ToUniversalTime();
    }

    /// <summary>The lock's named holder.</summary>
    public string Holder { get; }

    /// <summary>When the lock was taken, in UTC, when the store said.</summary>
    public DateTimeOffset? AcquiredUtc { get; }
}
