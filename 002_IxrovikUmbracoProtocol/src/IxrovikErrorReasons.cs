namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     The portable error reasons of protocol version 1.
/// </summary>
public static class IxrovikErrorReasons
{
    // 400 Bad Request

    /// <summary>400: the required identifier(s) were omitted.</summary>
    public const string MissingIds = "MissingIds";

    /// <summary>
    ///     400: an identifier failed its expected form.
    /// </summary>
    public const string MalformedIds = "MalformedIds";

    /// <summary>
    ///     400: more identifiers than the allowed maximum.
    /// </summary>
    public const string TooManyIds = "TooManyIds";

    /// <summary>400: invalid <c>skip</c> or <c>take</c> values on a paging endpoint.</summary>
    public const string InvalidPaging = "InvalidPaging";

    // 403 Forbidden

    /// <summary>
    ///     403: the caller lacks permission for the requested entity or property.
    /// </summary>
    public const string Forbidden = "Forbidden";

    // 404 Not Found

    /// <summary>404: the requested entity or property was not found.</summary>
    public const string NotFound = "NotFound";

    // 409 Conflict

    /// <summary>
    ///     409: the change journal cannot serve the requested checkpoint.
    /// </summary>
    public const string JournalUnavailable = "JournalUnavailable";

    /// <summary>409: the supplied validator no longer matched the current validator.</summary>
    public const string Changed = "Changed";

    // 422 Unprocessable Content

    /// <summary>422: the Umbraco save or validation pipeline rejected the payload or request.</summary>
    public const string Validation = "Validation";

    // Content-management reasons

    /// <summary>
    ///     The requested language is not allowed.
    /// </summary>
    public const string LanguageNotAllowed = "LanguageNotAllowed";

    /// <summary>
    ///     The expected revision is malformed.
    /// </summary>
    public const string MalformedExpectedRevision = "MalformedExpectedRevision";

    /// <summary>
    ///     A lock could not be acquired in time.
    /// </summary>
    public const string LockTimeout = "LockTimeout";

    /// <summary>
    ///     The subscription request is invalid.
    /// </summary>
    public const string InvalidSubscription = "InvalidSubscription";
}
