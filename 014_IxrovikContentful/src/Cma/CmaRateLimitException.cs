namespace Ixrovik.Contentful.Cma;

/// <summary>The CMA answered 429: the resource family's shared limit was hit.</summary>
public sealed class CmaRateLimitException : Exception
{
    /// <summary>How long to wait before retrying.</summary>
    public TimeSpan RetryAfter { get; }
}
