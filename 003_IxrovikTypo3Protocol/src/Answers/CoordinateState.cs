/*
 * Holds a stage number and a version string read from JSON, both optional.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record CoordinateState(
    [property: JsonPropertyName("stage")] long? Stage,
    [property: JsonPropertyName("version")] string? Version)
{
    public const string NoVersion = "none";
    public const string Synchronised = "synchronised";

    /// <summary>
    /// Pending only when a version is present and is neither the none nor the synchronised marker,
    /// so a null version counts as nothing pending.
    /// </summary>
    public bool HasPendingVersion => Version is not null
                                     && Version != NoVersion
                                     && Version != Synchronised;
}
