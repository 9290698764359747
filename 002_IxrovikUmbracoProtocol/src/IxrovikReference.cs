namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// A document's link to another entity (its parent or its template), carried as the id only.
/// </summary>
public sealed record IxrovikReference(
    Guid Id);
