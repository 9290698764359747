namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// One page of a change log read from a connector: the entries since the cursor, in
/// ascending order of the log's cursor, and the cursor the page ends at.
/// </summary>
public sealed record ChangeLogPage<TEntry>(IReadOnlyList<TEntry> Changes, long Cursor);

/// <summary>
/// What one installation's change log is read from: where the log is published, where the
/// last followed position is kept, where a lost history is told, and how much of the log
/// is read in one round.
/// </summary>
public sealed record ChangeLogSource
{
    /// <summary>The store the log belongs to.</summary>
    public required string StoreId { get; init; }

    /// <summary>Which installation the log belongs to; the position is kept per installation.</summary>
    public required string Installation { get; init; }

    /// <summary>The change channel a lost history is told on.</summary>
    public required ContentChangeFeed Changes { get; init; }

    /// <summary>Where the following position is kept between runs.</summary>
    public required IChangeLogPositions Positions { get; init; }

    /// <summary>The log's state as read at connect; when it is available with a head, the follower starts from it instead of reading the status route.</summary>
    public ChangeLogState? ConnectedLog { get; init; }

    /// <summary>The CMS the mount presents to the connector; named in log lines.</summary>
    public required string Cms { get; init; }

    /// <summary>Names the source in the text of a lost history ("change log" or "index").</summary>
    public required string SourceName { get; init; }

    /// <summary>The prefix of the key a lost history is told under, followed by the installation.</summary>
    public required string HistoryKeyPrefix { get; init; }

    /// <summary>Where the connector publishes the change log.</summary>
    public string ChangesPath { get; init; } = "changes";

    /// <summary>Where the connector publishes its change feeds' state.</summary>
    public string StatusPath { get; init; } = "status";

    /// <summary>How many entries one request asks for.</summary>
    public int PageSize { get; init; } = 200;

    /// <summary>How many pages one round fetches at most; a backlog is read over more than one round.</summary>
    public int MaxPagesPerRound { get; init; } = 10;
}
