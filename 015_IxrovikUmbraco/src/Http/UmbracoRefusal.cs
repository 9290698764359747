using System.Globalization;

namespace Ixrovik.Umbraco.Http;

/// <summary>
/// One refusal from an Umbraco management API. <see cref="Api"/> and <see cref="Method"/> say
/// which call it came from.
/// </summary>
public sealed record UmbracoRefusal(
    UmbracoRefusalKind Kind,
    UmbracoApi Api,
    string Method,
    string Path,
    int? Status,
    string? Title = null,
    string? Detail = null,
    string? OperationStatus = null,
    IReadOnlyList<UmbracoFieldError>? Errors = null,
    Guid? EntityKey = null,
    long? CurrentRevision = null,
    bool Gap = false,
    IReadOnlyList<string>? Cultures = null,
    TimeSpan? RetryAfter = null,
    IReadOnlyList<string>? InvalidProperties = null,
    IReadOnlyList<UmbracoFailedItem>? FailedItems = null)
{
    /// <summary>The best available reason, most specific first: detail, then title, then kind.</summary>
    public string Reason =>
        string.IsNullOrWhiteSpace(Detail) ? string.IsNullOrWhiteSpace(Title) ? Kind.ToString() : Title : Detail;

    public override string ToString()
    {
        // A missing status means no HTTP answer arrived; invariant culture keeps the code free of
        // locale digit formatting, e.g. 409 prints as "409".
        string status = Status is int s ? s.ToString(CultureInfo.InvariantCulture) : "no answer";
        // Revision details are shown only for Changed refusals; other kinds omit them even when
        // CurrentRevision is set. A null revision prints as empty, giving "(current revision )".
        string revision = Kind == UmbracoRefusalKind.Changed
            ? $" (current revision {CurrentRevision}{(Gap ? ", gap" : "")})"
            : "";
        // Field errors, cultures, retry timing and failed items are left out of this text; callers
        // needing them read the record.
        return $"Umbraco {Api} refused {Method} {Path}: {Kind} [{status}]{revision} {Reason}";
    }
}

/// <summary>One validation problem on a named property, culture and segment.</summary>
/// <param name="Path">JSON path to the offending field.</param>
/// <param name="Alias">Property alias, when the error targets a property.</param>
/// <param name="Culture">Culture, for variant (per-language) values.</param>
/// <param name="Segment">Segment, for variant values per segment.</param>
/// <param name="Messages">One or more human-readable messages about this field.</param>
public sealed record UmbracoFieldError(
    string? Path,
    string? Alias,
    string? Culture,
    string? Segment,
    IReadOnlyList<string> Messages);

/// <summary>
/// The exception carrying a refusal, with its kind as <see cref="Kind"/>.
/// </summary>
public sealed class UmbracoRefusedException : Exception
{
    /// <summary>
    /// The message is fixed from the refusal's text at construction, so it matches the refusal
    /// passed in.
    /// </summary>
    public UmbracoRefusedException(UmbracoRefusal refusal, Exception? inner = null)
        : base(refusal.ToString(), inner) => Refusal = refusal;

    public UmbracoRefusal Refusal { get; }

    /// <summary>
    /// Lets catch filters test the kind without reaching through Refusal.
    /// </summary>
    public UmbracoRefusalKind Kind => Refusal.Kind;
}
