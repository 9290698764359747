namespace Ixrovik.Contentful.Cma;

/// <summary>
/// One error of a CMA 422 answer: the validation that failed, the locale and field its path
/// names (null when the path names none), and its details.
/// </summary>
public sealed record CmaValidationError(string Name, string? Locale, string? FieldId, string? Details);
