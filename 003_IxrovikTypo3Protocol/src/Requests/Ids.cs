using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

/// <summary>
/// A collection field the composition and collection requests carry: the element uid and the
/// field name.
/// </summary>
public sealed record CollectionField(long Element, string Field);

/// <summary>
/// A <c>grid[]</c> column. An absent <c>container</c> is left out of the serialised request.
/// </summary>
public sealed record CompositionColumn(
    int ColPos,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Container = null);
