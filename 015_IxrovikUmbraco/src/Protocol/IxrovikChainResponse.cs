namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// One page of a document's revision chain: the ledger rows after the point asked for, in their
/// one order, and whether more rows follow the last of them.
/// </summary>
public sealed record IxrovikChainResponse(
    IReadOnlyList<IxrovikRevisionRow> Items,
    bool HasMore);
