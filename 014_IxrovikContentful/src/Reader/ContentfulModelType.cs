using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Reader;

/// <summary>
/// The typed projection of a content type resource. The upstream resource remains
/// available in <see cref="Document"/> for future schema-version extraction; nothing
/// else in Ixrovik needs to know the Contentful document shape.
/// </summary>
public sealed record ContentfulModelType(
	string Id,
	string? DisplayField,
	ImmutableArray<ContentfulModelField> Fields,
	JsonObject Document)
{
	/// <summary>
	/// Returns the first field with this id, or null; comparison is ordinal and case-sensitive.
	/// </summary>
	public ContentfulModelField? Field(string id) => Fields.FirstOrDefault(field => field.Id == id);
}

public sealed record ContentfulModelField(
	string Id,
	string Type,
	string? LinkType,
	string? ItemsType,
	string? ItemsLinkType,
	bool Localized)
{
	/// <summary>
	/// An array counts as a link field only when its items are links.
	/// </summary>
	public bool IsLink => Type == "Link" || (Type == "Array" && ItemsType == "Link");

	/// <summary>
	/// Text, Location, Object, Link and Array fields are not orderable.
	/// </summary>
	public bool IsOrderable => Type is "Symbol" or "Integer" or "Number" or "Date" or "Boolean";
}
