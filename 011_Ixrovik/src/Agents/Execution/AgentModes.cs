namespace Ixrovik.Agents.Execution;

/// <summary>
/// The editing modes an agent runs in and the rules read from them. "supervised" asks a person
/// before a change, "auto" has the reviewer model judge each change instead, "autonomous" changes
/// without asking, and "read-only" changes nothing.
/// </summary>
public static class AgentModes
{
    private const string Supervised = "supervised";
    private const string Auto = "auto";
    private const string Autonomous = "autonomous";
    private const string ReadOnly = "read-only";

    /// <summary>
    /// Whether "auto" mode can run, that is whether a reviewer model is configured. Startup sets
    /// it; until then auto mode is off.
    /// </summary>
    public static Func<bool> AutoModeEnabled { get; set; } = () => false;

    /// <summary>
    /// Whether the text names one of the modes, ignoring case and surrounding spaces.
    /// </summary>
    public static bool IsRecognized(string mode)
    {
        var trimmed = mode?.Trim().ToLowerInvariant();
        return trimmed is Supervised or Auto or Autonomous or ReadOnly;
    }

    /// <summary>
    /// The mode in its canonical spelling. A blank or unknown mode is supervised, the mode that
    /// changes nothing unasked; so is "auto" while no reviewer model can judge its changes.
    /// </summary>
    public static string Normalize(string mode)
    {
        var trimmed = mode?.Trim().ToLowerInvariant();
        switch (trimmed)
        {
            case Autonomous:
            case ReadOnly:
                return trimmed;
            case Auto:
                return IsAutoModeEnabled() ? Auto : Supervised;
            default:
                return Supervised;
        }
    }

    /// <summary>
    /// Null for a blank mode, so a request that names none leaves the stored mode alone;
    /// otherwise as <see cref="Normalize"/>.
    /// </summary>
    public static string NormalizeIfPresent(string mode)
    {
        return string.IsNullOrWhiteSpace(mode) ? null : Normalize(mode);
    }

    public static bool IsReadOnly(string mode) => Normalize(mode) == ReadOnly;

    public static bool IsAutonomous(string mode) => Normalize(mode) == Autonomous;

    /// <summary>
    /// Whether each change is judged before it runs: by a person in supervised mode, by the
    /// reviewer model in auto mode.
    /// </summary>
    public static bool UsesSupervisedEvaluation(string mode)
    {
        var normalized = Normalize(mode);
        return normalized == Supervised || normalized == Auto;
    }

    /// <summary>
    /// The requested mode as far as the caller's grant allows: without write access every mode is
    /// read-only, and a grant that asks a person to approve every write turns any writing mode
    /// into supervised.
    /// </summary>
    public static string Narrow(string requestedMode, bool writeAllowed, bool requireApprovalForWrites)
    {
        var normalized = Normalize(requestedMode);
        if (!writeAllowed || normalized == ReadOnly)
        {
            return ReadOnly;
        }

        return requireApprovalForWrites ? Supervised : normalized;
    }

    private static bool IsAutoModeEnabled() => AutoModeEnabled?.Invoke() == true;
}
