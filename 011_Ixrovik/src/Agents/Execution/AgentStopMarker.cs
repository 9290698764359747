/*
 * Builds the bracketed stop note: a fixed text for reason "user", otherwise the generic note with
 * the reason appended when it is non-blank.
 */
namespace Ixrovik.Agents.Execution;

public static class AgentStopMarker
{
    public static string ForReason(string cancelReason)
        => cancelReason == "user" ? "(Stopped by user.)"
        : "(Execution stopped" + (string.IsNullOrWhiteSpace(cancelReason) ? ".)" : ": " + cancelReason + ")");
}
