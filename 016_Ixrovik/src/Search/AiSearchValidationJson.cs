/*
 * Builds the JSON request sent to an AI validator and reads back which candidate ids it approved.
 * BuildRequestPayload wraps the query and candidates in an AiSearchValidationRequest.
 * TryParseApprovedIds accepts a reply wrapped in a markdown code fence and several shapes: a bare
 * array of id strings, or an object holding approvedIds, results or candidates. Ids go into a
 * case-insensitive set.
 */
using System;

using System.Collections.Generic;

using System.Linq;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Search;

public static class AiSearchValidationJson
{
	public static string BuildRequestPayload(string query, IEnumerable<AiSearchValidationCandidate> candidates)
	{
		AiSearchValidationRequest request = new AiSearchValidationRequest
		{
			Query = query ?? string.Empty,
			Candidates = (candidates ?? Enumerable.Empty<AiSearchValidationCandidate>()).ToList()
		};
		return JsonConvert.SerializeObject(request, Formatting.None);
	}

	public static bool TryParseApprovedIds(string json, out HashSet<string> approvedIds)
	{
		approvedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrWhiteSpace(json))
		{
			return false;
		}
		try
		{
			string unfenced = StripMarkdownCodeFence(json);
			JToken root = JToken.Parse(unfenced);
			switch (root.Type)
			{
			case JTokenType.Object:
			{
				JObject rootObject = (JObject)root;
				// The first key holding an array wins, even an empty one; e.g.
				// {"approvedIds":[],"results":[...]} returns true with no ids, because results is
				// never read.
				if (TryAddStringArray(rootObject["approvedIds"], approvedIds) || TryAddApprovedObjectArray(rootObject["results"], approvedIds) || TryAddApprovedObjectArray(rootObject["candidates"], approvedIds))
				{
					return true;
				}
				return false;
			}
			case JTokenType.Array:
				AddIdsFromArray((JArray)root, approvedIds);
				return true;
			default:
				return false;
			}
		}
		catch (JsonException)
		{
			return false;
		}
	}

	private static string StripMarkdownCodeFence(string text)
	{
		string trimmed = text.Trim();
		if (!trimmed.StartsWith("```", StringComparison.Ordinal))
		{
			return trimmed;
		}
		// The opening fence line, including any language tag such as json, is dropped; a fenced
		// text on a single line is returned whole and then fails to parse, giving false.
		int firstLineEnd = trimmed.IndexOf('\n');
		if (firstLineEnd < 0)
		{
			return trimmed;
		}
		string body = trimmed.Substring(firstLineEnd + 1);
		int closingFence = body.LastIndexOf("```", StringComparison.Ordinal);
		if (closingFence >= 0)
		{
			body = body.Substring(0, closingFence);
		}
		return body.Trim();
	}

	private static void AddIdsFromArray(JArray array, HashSet<string> approvedIds)
	{
		foreach (JToken item in array)
		{
			if (item != null && item.Type == JTokenType.String)
			{
				string id = item.Value<string>();
				if (!string.IsNullOrWhiteSpace(id))
				{
					approvedIds.Add(id);
				}
			}
		}
	}

	private static bool TryAddStringArray(JToken token, HashSet<string> approvedIds)
	{
		if (!(token is JArray array))
		{
			return false;
		}
		AddIdsFromArray(array, approvedIds);
		return true;
	}

	private static bool TryAddApprovedObjectArray(JToken token, HashSet<string> approvedIds)
	{
		if (!(token is JArray array))
		{
			return false;
		}
		foreach (JObject item in array.OfType<JObject>())
		{
			string id = item.Value<string>("id");
			// An entry with an id counts when any of approved, keep or relevant is true; entries
			// lacking all three are skipped.
			if (!string.IsNullOrWhiteSpace(id) && (item.Value<bool?>("approved") == true || item.Value<bool?>("keep") == true || item.Value<bool?>("relevant") == true))
			{
				approvedIds.Add(id);
			}
		}
		return true;
	}
}
