namespace Ixrovik.Integrations.Kit.Connectors;

// The connector's refusal names, in one place, so that no caller matches a literal.
public static class ConnectorRefusalNames
{
    /// <summary>
    /// StaleSignature belongs to Transport as well; the outcome wait also matches it by name and
    /// asks once more after it.
    /// </summary>
    public const string StaleSignature = "stale-signature";
    /// <summary>
    /// The refusal a send turns into an Unknown result, without asking the journal.
    /// </summary>
    public const string OutcomeUnknown = "outcome-unknown";

    // -- mutation journal --

    public const string MutationInProgress = "mutation-in-progress";
    /// <summary>
    /// Not read anywhere shown here; keep the spelling, since callers match on this constant rather
    /// than on the literal.
    /// </summary>
    public const string CursorExpired = "cursor-expired";

    public const string ChangeCaptureUnavailable = "change-capture-unavailable";

    // -- header and signature refusals --

    public const string HeaderRepeated = "header-repeated";
    public const string UnverifiedIxrovikHeader = "unverified-ixrovik-header";
    public const string SignatureInvalid = "signature-invalid";
    public const string OriginMismatch = "origin-mismatch";
    public const string PathNotCanonical = "path-not-canonical";
    public const string ContentType = "content-type";
    public const string Replay = "replay";
    public const string KeyUnknown = "key-unknown";
    public const string KeyScope = "key-scope";

    // True when the refusal is one of the transport refusals listed in Transport.
    public static bool IsTransport(string? refusal) =>
        refusal is not null && Transport.Contains(refusal, StringComparer.Ordinal);

    /// <summary>
    /// Ordinal membership, so a refusal that differs only in case is not a transport refusal.
    /// Adding a name here changes what IsTransport reports for it.
    /// </summary>
    public static IReadOnlyList<string> Transport { get; } =
    [
        HeaderRepeated,
        UnverifiedIxrovikHeader,
        SignatureInvalid,
        OriginMismatch,
        PathNotCanonical,
        ContentType,
        StaleSignature,
        Replay,
        KeyUnknown,
        KeyScope,
    ];
}
