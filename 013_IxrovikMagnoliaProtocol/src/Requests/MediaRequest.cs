using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <remarks>Carries one of three centre operations distinguished by <see cref="Op"/>:
/// <list type="bullet">
/// <item><see cref="UploadOp"/> — persist a new <c>nt:file</c> under <see cref="Parent"/> with the supplied <see cref="Name"/>, <see cref="FileName"/>, <see cref="MimeType"/>, <see cref="Data"/>. Rejects with <c>AlreadyExists</c> when the target is taken and <c>PosUnsupported</c> when <see cref="Parent"/> is not ordered.</item>
/// <item><see cref="ReplaceOp"/> — swap binary, <see cref="FileName"/>, and <see cref="MimeType"/> on the existing <c>nt:file</c> at <see cref="Uuid"/>, preserving identity. Refuses with <c>CasMismatch</c> when <see cref="Uuid"/>'s modification counter does not match <see cref="Expect"/>[0].</item>
/// <item><see cref="DeleteOp"/> — remove the <c>nt:file</c> (and its <c>nt:resource</c> child) at <see cref="Uuid"/>. Refuses with <c>CasMismatch</c> under the same fence.</item>
/// </list>
/// Base64-encodes the binary across the JSON line — the transport is opaque to encoding and the wire format does not grow a new capability. The decoded-size cap (<see cref="MaxBytes"/>) is enforced server-side; a value over the cap is answered with <c>TooLarge</c>.</remarks>
public sealed record MediaRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Op,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Parent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Uuid,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FileName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MimeType,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Data,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Expect)
{
    /// <summary>
    /// Wire value of Op for an upload; the server matches these strings exactly, so renaming a
    /// constant's value breaks every client built against the old one.
    /// </summary>
    public const string UploadOp = "upload";

    /// <summary>
    /// Replace keeps the node's identity, so it carries Uuid and Expect but never Parent or Name;
    /// those stay null and drop off the wire.
    /// </summary>
    public const string ReplaceOp = "replace";

    /// <summary>
    /// Delete sends no FileName, MimeType or Data, so only ws, Op, Uuid and Expect reach the
    /// server.
    /// </summary>
    public const string DeleteOp = "delete";

    /// <remarks>Mirror of the server's decoded content-size cap. The client may pre-check against this constant to fail-fast without a round trip; the server's check is what enforces the rule.</remarks>
    public const long MaxBytes = 12533760L;

    /// <remarks>Build an upload request. The binary is base64-encoded onto <see cref="Data"/>.</remarks>
    public static MediaRequest Upload(string parent, string name, string fileName, string mimeType, byte[] data) =>
        new("dam", UploadOp, parent, name, null, fileName, mimeType, Convert.ToBase64String(data), null);

    /// <remarks>Build a replace request. The binary is base64-encoded onto <see cref="Data"/>; <see cref="Expect"/> names the uuid fence — the caller's expected modification counter for <see cref="Uuid"/>.</remarks>
    public static MediaRequest Replace(string uuid, string fileName, string mimeType, byte[] data, string expected) =>
        new("dam", ReplaceOp, null, null, uuid, fileName, mimeType, Convert.ToBase64String(data), [expected]);

    /// <remarks>Build a delete request. <see cref="Expect"/> names the uuid fence.</remarks>
    public static MediaRequest Delete(string uuid, string expected) =>
        new("dam", DeleteOp, null, null, uuid, null, null, null, [expected]);
}
