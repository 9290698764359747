using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Preview;

/// <summary>
/// One per-person request's answer: the status the Person saw, the JSON body served, and
/// the pause a 429 carries.
/// </summary>
internal sealed record ContentfulPreviewApiAnswer(
    int Status,
    JsonObject Body,
    TimeSpan? RetryAfter = null);
