/*
 * Twenty-three refusal kinds. The shown-items check answers CredentialRejected, LinkMissing,
 * LinkBroken and PackageMissing with no changes and the refusal's reason; every other kind escapes
 * that judging.
 */
namespace Ixrovik.Umbraco.Http;

public enum UmbracoRefusalKind
{
    CredentialRejected,
    LinkMissing,
    LinkBroken,
    HttpsRequired,
    Forbidden,
    LanguageNotAllowed,
    NotFound,
    PackageMissing,
    Changed,
    Conflict,
    Validation,
    InvalidPatch,
    CancelledByNotification,
    MalformedExpectedRevision,
    BadRequest,
    RateLimited,
    LockTimeout,
    IndexNotReady,
    Unavailable,
    ServerError,
    TokenRefused,
    Unreachable,
    UnexpectedAnswer,
}
