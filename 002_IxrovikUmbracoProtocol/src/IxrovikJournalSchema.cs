namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// Where the plugin's schema migration stands, on the wire.
///
/// <para>Orient answers this before any other write, and answers it in the disabled plugin too:
/// the instance behind a rejected request is usually unmigrated, and a consumer needs to say so
/// rather than failing opaquely.</para>
/// </summary>
public sealed record IxrovikJournalSchema(
    string Plan,
    int? Version,
    int? ExpectedVersion,
    string State,
    string Expected,
    bool UpToDate,
    bool Tables);
