using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// Reader-facing wording for why a Contentful listing could not be produced — shared by
/// the full homepage and the summary panel's Write/Publish/Archive tabs, which name exactly the
/// same refusals and must explain them identically.
/// </summary>
internal static class ContentfulListingFailure
{
    /// <summary>The reader-facing reason for a listing failure, or <see langword="null"/> when the failure is unrecognized (let it propagate rather than misstate it).</summary>
    internal static string? Reason(Exception error)
        => error switch
        {
            OperationCanceledException or ArgumentException => null,
            CmaReadRefusedException refused =>
                $"{refused.Reason} ({refused.ErrorId ?? $"HTTP {(int?)refused.StatusCode}"}).",
            CmaRateLimitException => "Contentful's request limit was reached; try again in a moment.",
            CmaUnauthorizedException or CmaForbiddenException => error.Message,
            ContentfulQueryRefusedException or ContentfulResponseTooLargeException or HttpRequestException => error.Message,
            _ => null
        };
}
