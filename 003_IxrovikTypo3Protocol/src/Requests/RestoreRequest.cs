using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

/// <summary>
/// Represents a request for a deletion "over the line", used to undo this deletion
/// </summary>
/// <param name="Delete">The deletion token received in the answer of a delete operation</param>
/// <param name="Expect">Optional digests, contained in answers (individually applied, if answer was not accepted)</param>
public sealed record RestoreRequest(string Delete, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Expect = null);
