using System.Text.Json.Nodes;

namespace Ixrovik.Typo3.Writes;

/// <summary>One field's change, its values and the canonical text the chain hashes.</summary>
internal sealed record Typo3FieldChange(
    string Field,
    Guid FieldId,
    JsonNode? Before,
    JsonNode? After,
    string? CanonicalBefore,
    string? CanonicalAfter);
