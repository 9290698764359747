namespace Ixrovik.Contentful;

/// <summary>
/// What waiting for the pending media writes found: success when none failed, else each failure.
/// </summary>
public sealed class ContentFlushResult
{
    public ContentFlushResult(IReadOnlyList<ContentFlushFailure> failures)
    {
        Failures = failures ?? throw new ArgumentNullException(nameof(failures));
    }

    public static ContentFlushResult Success { get; } = new([]);

    public IReadOnlyList<ContentFlushFailure> Failures { get; }

    public bool Succeeded => Failures.Count == 0;
}
