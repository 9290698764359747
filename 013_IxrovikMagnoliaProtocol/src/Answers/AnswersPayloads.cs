namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// Type carries one of PageType or ComponentType, and Dialog is null when the template declares
/// none.
/// </summary>
public sealed record SchemaTemplate(
    string Id,
    string Type,
    string? Dialog,
    IReadOnlyList<SchemaArea> Areas
)
{
    /// The Type field's two values.
    public const string PageType = "page";
    public const string ComponentType = "component";
}

/// <summary>
/// Default is a plain string with no check that it names one of Locales.
/// </summary>
public sealed record SchemaSite(
    string Name,
    IReadOnlyList<SchemaLocale> Locales,
    string Default,
    bool? I18n
);

/// Substrate evidence a proof's *_state rules read, each observed.
/// Memberless states ride as null; Workspaces maps a name to
/// "masked" | "missing" | "altered".
public sealed record StatusEvidence(
    string Design,
    bool?  Protected,
    string AclCheck,
    string TamperWatermark,
    IReadOnlyDictionary<string, string>? Workspaces = null
)
{
    /// A workspace pane's state; the unmasked ones are those at issue.
    public const string Masked = "masked";
    public const string Missing = "missing";
    public const string Altered = "altered";

    /// <summary>
    /// Any workspace whose value is not exactly "masked" counts, compared ordinally, so "Masked"
    /// and values outside the three constants are listed too. A null map yields an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Unmasked
        => Workspaces is null
            ? Array.Empty<KeyValuePair<string, string>>()
            : [.. Workspaces.Where(pair => !string.Equals(pair.Value, Masked, StringComparison.Ordinal))];
}

/// A watcher's restart point: the enumeration bound (OldestSeq is the
/// floor; Retention is primary/transform, only the floor varies) and
/// the replay sibling's Available flag.
public sealed record StatusLog(
    string Retention,
    long? OldestSeq,
    long? HeadSeq,
    bool? Available = null
);

/// Whether a change survives a power cut, per what the manager declares
/// and its substrate's synchronous mode observes.
public sealed record StatusPersistence(
    string Manager,
    bool? DurableOnCommit,
    string Basis
);

/// A live status touch key: Id and Scope "rest" | "render".
public sealed record StatusKey(string Id, string Scope)
{
    public const string RestScope = "rest";
    public const string RenderScope = "render";
}

/// <summary>
/// Active may hold keys from both scopes, and nothing here rejects duplicates.
/// </summary>
public sealed record StatusKeys(IReadOnlyList<StatusKey> Active);
