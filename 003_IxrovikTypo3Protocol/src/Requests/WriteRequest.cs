using Ixrovik.Typo3.Protocol.Answers;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

/// <summary>
/// Represents a request to modify a database record
/// </summary>
/// <param name="Table">Name of the table being modified</param>
/// <param name="Uid">UID of the record within the table that is to be modified</param>
/// <param name="Language">Language key (-1 means default language values are expected to be changed)</param>
/// <param name="Fields">Database fields (to be changed) with their desired values</param>
/// <param name="Expect">Expected (field) values of the record before changes</param>
/// <param name="Rename">Whether edit operation forces something like the renaming of the page</param>
public sealed record WriteRequest(
    string Table,
    long Uid,
    int Language,
    IReadOnlyDictionary<string, JsonNode> Fields,
    IReadOnlyList<string> Expect,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Rename = null);
