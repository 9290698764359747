namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// One entry of a document's ancestor chain, carried as the id only.
/// </summary>
public sealed record IxrovikAncestor(
    Guid Id);
