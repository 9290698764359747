namespace Ixrovik.Agents;

/// <summary>
/// Stable <c>error.code</c> values shared by every agent document tool and the
/// endpoint's pre-conversion shortcuts. Layers only ever add outcomes.
/// </summary>
internal static class AgentDocumentErrors
{
    /// <summary>
    /// Values are wire contracts read by clients; renaming one breaks callers matching on
    /// error.code, so only add new ones.
    /// </summary>
    public const string MissingArgument = "missing-argument";
    public const string InvalidArgument = "invalid-argument";
    public const string InvalidFormat = "invalid-format";
    public const string NoAgentContext = "no-agent-context";
    public const string ChunkTooLarge = "chunk-too-large";
    public const string DocumentTooLarge = "document-too-large";
    public const string QuotaExceeded = "quota-exceeded";
    public const string NotFound = "document-not-found";
    /// <summary>
    /// The codes differ from their constant names (NotFound is "document-not-found"); match on the
    /// string value, not on the name.
    /// </summary>
    public const string OtherAgent = "other-agents-document";
    public const string NotWritten = "not-a-written-document";
    public const string InvalidChange = "invalid-change";
    public const string EditMismatch = "edit-mismatch";
    public const string StaleRevision = "stale-revision";
    public const string StoreUnavailable = "store-unavailable";
    public const string Failed = "failed";
}
