namespace Ixrovik.PersonPreview;

/// <summary>
/// The result of spending a code: whether it was spent now, before, or never existed, the code row
/// when one matched, and the database's own clock at the spend.
/// </summary>
internal sealed record PreviewCodeSpend(PreviewSpendState State, PreviewCodeRow? Code, DateTime DbNow);
