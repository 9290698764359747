namespace Ixrovik.Contentful.Cma;

/// <summary>The CMA answered 429: the resource family's shared limit was hit.</summary>
public sealed class CmaRateLimitException : Exception
{
    public CmaRateLimitException(TimeSpan retryAfter)
        : base("CMA answered 429: the rate limit was reached.")
    {
        RetryAfter = retryAfter;
    }

    /// <summary>How long to wait before retrying.</summary>
    public TimeSpan RetryAfter { get; }
}
