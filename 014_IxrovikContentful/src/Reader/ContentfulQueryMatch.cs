/*
 * Decides whether one Contentful JSON document satisfies a ContentfulQuery, rejecting on the first
 * failed check. Matches tests the sys block first (type, archive state, content types, id lists,
 * updatedAt bound), then each field filter by field id and locale, then the entry and asset link
 * constraints. The link constraints use a recursive search of the fields. Text and Instant read
 * string values and timestamps, and treat anything unreadable as absent.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Reader;

internal static class ContentfulQueryMatch
{
	/// <summary>
	/// Evaluates the supported deterministic query vocabulary. The adapter does not
	/// provide text-search ranking, revisions, references, or negative equality tokens.
	/// </summary>
	internal static bool Matches(JsonObject document, ContentfulQuery query)
	{
		var sys = document["sys"] as JsonObject;
		// Any collection other than Entry is compared as "Asset".
		var collection = query.Collection == ContentfulResourceKind.Entry ? "Entry" : "Asset";

		if (collection != Text(sys?["type"]))
		{
			return false;
		}

		// Archived documents never match, whatever the query asks.
		if (sys?["archivedVersion"] is JsonValue)
		{
			return false;
		}

		// Text search and mimetype groups are not evaluated here; such queries never match.
		if (!string.IsNullOrWhiteSpace(query.Text) || query.MimetypeGroup is not null)
		{
			return false;
		}

		if (query.ContentType is not null)
		{
			if (Text(sys?["contentType"]?["sys"]?["id"]) != query.ContentType)
			{
				return false;
			}
		}

		if (!query.SysIds.IsDefaultOrEmpty)
		{
			// A document without a readable id is compared as the empty string, so it fails unless
			// the list holds an empty string.
			if (!query.SysIds.Contains(Text(sys?["id"]) ?? string.Empty))
			{
				return false;
			}
		}

		if (!query.ExcludedIds.IsDefaultOrEmpty)
		{
			if (query.ExcludedIds.Contains(Text(sys?["id"]) ?? string.Empty))
			{
				return false;
			}
		}

		if (!query.ContentTypes.IsDefaultOrEmpty)
		{
			if (!query.ContentTypes.Contains(Text(sys?["contentType"]?["sys"]?["id"]) ?? string.Empty))
			{
				return false;
			}
		}

		if (query.UpdatedAtMost is { } bound)
		{
			var updated = Instant(Text(sys?["updatedAt"]));

			// An unreadable updatedAt or bound fails the check rather than skipping it, and
			// timestamps without an offset are read as UTC. For example, updatedAt 10:00Z against
			// a bound of 09:59Z is rejected.
			if (updated is null || Instant(bound) is not { } limit || updated.Value > limit)
			{
				return false;
			}
		}

		var fields = document["fields"] as JsonObject;

		foreach (var filter in query.Filters)
		{
			// A field or locale absent from the document reaches the filter as null, which Missing
			// accepts and Exists rejects.
			if (!Matches(fields?[filter.FieldId]?[filter.Locale], filter))
			{
				return false;
			}
		}

		if (query.LinksToEntry is not null && !Links(fields, "Entry", query.LinksToEntry))
		{
			return false;
		}

		return query.LinksToAsset is null || Links(fields, "Asset", query.LinksToAsset);
	}

	/// <summary>
	/// Equals and LinksTo read only the first filter value, while In and LinksToAny accept any
	/// listed value. Non-string scalars compare by their JSON text, so the number 5 equals the
	/// filter value "5".
	/// </summary>
	private static bool Matches(JsonNode? value, ContentfulFieldFilter filter) => filter.Operator switch
	{
		ContentfulFilterOperator.Equals => Scalar(value) == filter.Values[0],
		ContentfulFilterOperator.In => Scalar(value) is { } scalar && filter.Values.Contains(scalar),
		ContentfulFilterOperator.Exists => value is not null,
		ContentfulFilterOperator.Missing => value is null,
		ContentfulFilterOperator.LinksTo => LinkIds(value).Contains(filter.Values[0]),
		ContentfulFilterOperator.LinksToAny => LinkIds(value).Any(filter.Values.Contains),
		_ => false
	};

	/// <summary>
	/// A single link object yields its id, and an array yields the ids of its object items,
	/// skipping items without a string id.
	/// </summary>
	private static IEnumerable<string> LinkIds(JsonNode? value) => value switch
	{
		JsonObject object_ when Text(object_["sys"]?["id"]) is { } id => [id],
		JsonArray array => array.OfType<JsonObject>().Select(item => Text(item["sys"]?["id"])).OfType<string>(),
		_ => []
	};

	/// <summary>
	/// Descends through nested objects and arrays. An object whose sys.type is Link settles its
	/// branch by its own linkType and id, and its other members are not searched.
	/// </summary>
	private static bool Links(JsonNode? node, string linkType, string id) => node switch
	{
		JsonObject object_ when object_["sys"] is JsonObject sys && Text(sys["type"]) == "Link" =>
			Text(sys["linkType"]) == linkType && Text(sys["id"]) == id,
		JsonObject object_ => object_.Any(pair => Links(pair.Value, linkType, id)),
		JsonArray array => array.Any(item => Links(item, linkType, id)),
		_ => false
	};

	// Arrays and objects have no scalar form, so scalar filters reject them.
	private static string? Scalar(JsonNode? value) =>
		value is JsonValue v ? (v.TryGetValue<string>(out var text) ? text : v.ToJsonString()) : null;

	private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

	private static DateTimeOffset? Instant(string? value) =>
		DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var instant) ? instant : null;
}
