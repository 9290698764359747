using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

/// <summary>
/// Represents a request for modification of the structure/hierarchy
/// </summary>
/// <param name="Table">Name of the table of the moved/deleted/created records</param>
/// <param name="Expect">Optional digests, contained in answers (individually applied, if answer was not accepted)</param>
/// <param name="Uid">Optional UID of the changed record for a move/delete operation</param>
/// <param name="Target">Optional move target record pointer of a move operation or as a create operation, if target instance is different to the current one</param>
/// <param name="Parent">Optional parent record pointer for a create operation</param>
/// <param name="After">Optional sorting record pointer for a create operation. Put the record after the specified record</param>
/// <param name="Fields">Optional desired (field) attribute for the created record</param>
public sealed record StructureRequest(
    string Table,
    IReadOnlyList<string> Expect,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Uid = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PlaceTarget? Target = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Parent = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? After = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, JsonNode>? Fields = null)
{
    /// <summary>
    /// Creates an instance of <see cref="StructureRequest"/>, to create a new page with attributes
    /// </summary>
    /// <param name="parent">Parent where the page will be created (also <c>0</c> for a root page)</param>
    /// <param name="after">Page after which the created page will be inserted (-uid of preceding page or <c>null</c> for insert as first)</param>
    /// <param name="fields">(Field) attributes of the new page</param>
    /// <returns>The new instance of the requested structure</returns>
    public static StructureRequest Create(long parent, long? after, IReadOnlyDictionary<string, JsonNode> fields)
        => new("pages", Array.Empty<string>(), Parent: parent, After: after, Fields: fields);
    /// <summary>
    /// Creates an instance of <see cref="StructureRequest"/>, to move a record within its target instance
    /// </summary>
    /// <param name="table">Table name of the record</param>
    /// <param name="uid">UID of the record</param>
    /// <param name="target">New placment of the record</param>
    /// <param name="expect">Expected previous hierarchy state</param>
    /// <returns>The new instance of the requested structure</returns>
    public static StructureRequest Place(string table, long uid, PlaceTarget target, IReadOnlyList<string> expect)
        => new(table, expect, Uid: uid, Target: target);
    /// <summary>
    /// Creates an instance of <see cref="StructureRequest"/>, to delete a record in its current instance
    /// </summary>
    /// <param name="table">Table name of the record</param>
    /// <param name="uid">UID of the record</param>
    /// <param name="token">Expected hierarchy state as digest</param>
    /// <returns>The new instance of the requested structure</returns>
    public static StructureRequest Delete(string table, long uid, string token)
        => new(table, [token], Uid: uid);
}
