namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// One embedded block the package found: the block's content key and the document whose
/// block value holds it.
/// </summary>
public sealed record IxrovikPart(
    Guid Key,
    Guid DocumentKey);
