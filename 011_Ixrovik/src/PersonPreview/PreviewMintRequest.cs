using Ixrovik.Content;


namespace Ixrovik.PersonPreview;

/// <summary>
/// The inputs to one code mint, message-neutral: the person it is for, the exact framed
/// address it mints against, the authority the request actually arrived through, and the
/// deployment's session window. The port resolves everything else and answers with a refusal
/// for one refused request rather than throwing, so an MVC adapter can keep its one 400.
/// </summary>
public sealed record PreviewMintRequest(
    PreviewPerson Person,
    string FrameUrl,
    string RequestAuthority,
    Guid? EditSessionId,
    TimeSpan? LoginRemaining,
    Func<string, string> RequestCookie = null );

/// <summary>
/// The outcome of one mint. On success the adapter responds with
/// <c>{ code, expiresIn, hostName, notOffered }</c>; nothing in the result identifies any
/// route or adapter, so the same result serves a hosted pipeline and the full appliance.
/// <c>CodeId</c> is absent from the body.
/// On refusal the adapter answers a generic 400.
/// </summary>
public sealed record PreviewMintResult(
    string Code,
    Guid? CodeId,
    int ExpiresIn,
    string HostName,
    string NotOffered,
    PreviewRefusal Refusal );
