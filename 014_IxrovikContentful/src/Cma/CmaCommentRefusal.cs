namespace Ixrovik.Contentful.Cma;

/// <summary>
/// Why a comment write - create, edit, or resolve - did not do what was asked: the write owner's
/// outcome type for the whole family.
/// </summary>
///
/// <param name="Kind">Whether the refusal came from precondition validation or from CMA itself.</param>
/// <param name="Status">The HTTP status where CMA was asked; <see langword="null"/> when the request never reached CMA.</param>
/// <param name="Reason">The owner's human readable diagnostic for this refusal.</param>
public sealed record CmaCommentRefusal(
    CmaCommentRefusalKind Kind,
    int? Status,
    string Reason);
