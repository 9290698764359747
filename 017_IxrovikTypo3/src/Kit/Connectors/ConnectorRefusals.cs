namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The refusals the TYPO3 connector gives when it will not act as the backend user a request
/// names: matched by refusal name, never by reason.
/// </summary>
public static class ConnectorRefusals
{
    /// <summary>The subject refusals, in the connector's spelling.</summary>
    private static readonly string[] Subject =
    [
        "subject-malformed",
        "subject-unknown",
        "subject-not-member",
        "subject-privileged",
        "subject-not-opted-in",
    ];

    /// <summary>
    /// True when the refusal says the named backend user is not acted as. Ordinal, so a name
    /// that differs only in case is not a subject refusal.
    /// </summary>
    public static bool IsSubjectRefusal(string? refusal) =>
        refusal is not null && Subject.Contains(refusal, StringComparer.Ordinal);
}
