using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <remarks>Carries a relocation or reposition of the node identified by <c>Uuid</c>. The node is always referenced by JCR identifier — the workspace name alone disambiguates it — so there is no path addressing here by design. Omit <c>Parent</c> for an in-place reorder within the node's current parent; set <c>Parent</c> to relocate the node under a new parent. <c>Position</c> is an absolute target rank within the new parent once the node has left its old parent. <c>Expect</c> carries the node's expected modification counter as the sole element; the server refuses with wire fault <c>CasMismatch</c> when the node has advanced since the client planned the move, and with <c>PosUnsupported</c> when the target parent does not order its children.</remarks>
public sealed record MoveRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Uuid,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Parent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Position,
    IReadOnlyList<string> Expect);
