using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// A single live value of a document property.
///
/// <para><see cref="Value"/> is the live property object, exactly what the
/// double's service assigns into <c>IContent.Properties</c>. It is normally
/// JSON-shaped: strings, numbers, booleans, <see cref="JsonObject"/>,
/// <see cref="JsonArray"/>; see
/// <c>IxrovikProtocolValueHandler</c> for what may appear. A double
/// rejects a property value of any other type with <c>invalid_value</c>, the
/// same as it would have the instance that recorded it.</para>
/// </summary>
public sealed record IxrovikDocumentValue(
    string Alias,
    string? Culture,
    string? Segment,
    string EditorAlias,
    object? Value);
