namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// The body the Ixrovik package refuses a request with. <paramref name="Reason"/> is one of
/// <see cref="IxrovikErrorReasons"/>; the other members are present only where the reason
/// carries them: the document and its current revision on <c>Changed</c>, the field errors on
/// <c>Validation</c>, the cultures on <c>LanguageNotAllowed</c>, and <paramref name="Gap"/> when
/// the journal can no longer serve the checkpoint asked for.
/// </summary>
public sealed record IxrovikRefusal(
    string Reason,
    string? Detail,
    Guid? DocumentKey,
    long? CurrentRevision,
    bool? Gap,
    IReadOnlyList<string>? Cultures,
    IReadOnlyList<IxrovikFieldError>? Errors);
