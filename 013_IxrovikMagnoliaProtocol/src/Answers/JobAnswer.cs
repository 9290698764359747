using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// The envelope of a persisted operation, closed as wire constants.
///
/// <para>
/// <paramref name="State"/> is one of <see cref="Running"/>, <see cref="Interrupted"/>,
/// <see cref="Done"/>, <see cref="Partial"/>, <see cref="Failed"/> or
/// <see cref="Unresolved"/>. <paramref name="Failures"/> reads exactly as
/// <b>failed</b> in the payload.
/// </para>
/// </summary>
public sealed record JobAnswer(
    string State,
    IReadOnlyList<string> Steps,
    IReadOnlyList<JobNode> Nodes,
    [property: JsonPropertyName("failed")]
    IReadOnlyList<JobFailure> Failures)
{
    /// <summary>
    /// These strings are matched exactly as the service sends them; renaming one changes the wire
    /// format and makes Ended misclassify the state.
    /// </summary>
    public const string Running = "running";
    public const string Interrupted = "interrupted";
    public const string Done = "done";
    public const string Partial = "partial";
    public const string Failed = "failed";
    public const string Unresolved = "unresolved";

    /// <summary>True once the run has reached a terminal state.</summary>
    public bool Ended => State is not (Running or Interrupted);
}
