namespace Ixrovik.Ai.Clients;

/// <summary>The deliberate projection of a cache attempt. Primary = fast typed identity
/// plus configured provider fields; Implicit = no synthetic prompt_cache_key.</summary>
internal enum PromptCacheProjectionMode
{
    /// <summary>
    /// Sends typed identity and configured provider fields.
    /// </summary>
    Primary,
    /// <summary>
    /// Omits the synthetic prompt_cache_key.
    /// </summary>
    Implicit
}

/// <summary>The one bounded action a non-success cache response may authorize. Any
/// unknown, authentication, authorization, quota/rate-limit, timeout,
/// cancellation, close ambiguity, transient, or malformed classification is None.</summary>
internal enum PromptCacheRetryAction
{
    /// <summary>
    /// Any unclassified or unsafe failure maps here, so no retry is made.
    /// </summary>
    None,
    RetryImplicit,
    RetryWithoutPromptCacheKey
}
