/*
 * Builds and reads the JSON exchanged with a question-answering relevance service.
 * BuildRequestPayload puts the query and candidates under state and poses one question, with true
 * and false criteria, per candidate id. TryParseRelevance turns the reply's answers into per-id
 * scores plus usage, SelectApprovedIds keeps ids at or above a threshold, and
 * TryExtractErrorMessage pulls a readable message from an error body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Search;

public static class TypeSafeSearchValidationJson
{
	private const string QuestionType = "noul";

	private const string QuestionInstructions = "The candidate with id \"{0}\" clearly matches the intent of the user's search query.";

	private const string CriteriaTrue = "The candidate is what a user typing this query is looking for.";

	private const string CriteriaFalse = "The match is weak, tangential, ambiguous, or only shares a few words with the query.";

	public static string BuildRequestPayload(string modelName, string query, IEnumerable<AiSearchValidationCandidate> candidates)
	{
		JArray candidateArray = new JArray();
		JObject questions = new JObject();
		foreach (AiSearchValidationCandidate candidate in candidates ?? Enumerable.Empty<AiSearchValidationCandidate>())
		{
			// Candidates with blank ids are skipped, and the questions object doubles as the
			// seen-set: a later candidate with an id already present is dropped, keeping the
			// first.
			if (candidate != null && !string.IsNullOrWhiteSpace(candidate.Id) && questions[candidate.Id] == null)
			{
				candidateArray.Add(new JObject
				{
					["id"] = candidate.Id,
					["name"] = candidate.Name,
					["path"] = candidate.Path,
					["templateName"] = candidate.TemplateName,
					["text"] = candidate.Text
				});
				// TryParseRelevance takes answer property names as candidate ids, which is why
				// each question is keyed by the id.
				questions[candidate.Id] = new JObject
				{
					["type"] = QuestionType,
					["instructions"] = string.Format(CultureInfo.InvariantCulture, QuestionInstructions, candidate.Id),
					["criteria"] = new JObject
					{
						["true"] = CriteriaTrue,
						["false"] = CriteriaFalse
					}
				};
			}
		}
		JObject payload = new JObject
		{
			["state"] = new JObject
			{
				["query"] = query ?? string.Empty,
				["candidates"] = candidateArray
			},
			["model"] = string.IsNullOrWhiteSpace(modelName) ? "jev-latest" : modelName.Trim(),
			["questions"] = questions
		};
		return payload.ToString(Formatting.None, Array.Empty<JsonConverter>());
	}

	public static bool TryParseRelevance(string json, out TypeSafeRelevanceResponse response)
	{
		response = new TypeSafeRelevanceResponse();
		if (string.IsNullOrWhiteSpace(json))
		{
			return false;
		}
		try
		{
			JObject root = JObject.Parse(json);
			JObject answers = root["answers"] as JObject;
			if (answers == null)
			{
				return false;
			}
			// Usage is optional: missing token counts become 0, and cost is set only when numeric,
			// so a string cost leaves Cost null.
			response.Model = root.Value<string>("model");
			JObject usage = root["usage"] as JObject;
			response.InputTokens = usage?.Value<int?>("input_tokens") ?? 0;
			response.OutputTokens = usage?.Value<int?>("output_tokens") ?? 0;
			JToken cost = usage?["cost"];
			if (cost != null && (cost.Type == JTokenType.Float || cost.Type == JTokenType.Integer))
			{
				response.Cost = cost.Value<decimal>();
			}
			foreach (JProperty answer in answers.Properties())
			{
				JObject answerObject = answer.Value as JObject;
				if (answerObject == null)
				{
					continue;
				}
				string type = answerObject.Value<string>("type");
				// Answers whose type is absent or equals the question type are read, and the score
				// sits in a property named after that type; an integer 1 there scores 1.0, while a
				// string or missing score leaves the id out yet the method still returns true.
				if (!(string.IsNullOrEmpty(type) || string.Equals(type, QuestionType, StringComparison.OrdinalIgnoreCase)))
				{
					continue;
				}
				JToken score = answerObject[QuestionType];
				if (score != null && (score.Type == JTokenType.Float || score.Type == JTokenType.Integer))
				{
					response.Scores[answer.Name] = score.Value<double>();
				}
			}
			return true;
		}
		catch (JsonException)
		{
		}
		return false;
	}

	public static HashSet<string> SelectApprovedIds(IDictionary<string, double> scores, double threshold)
	{
		HashSet<string> approvedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (scores == null)
		{
			return approvedIds;
		}
		foreach (KeyValuePair<string, double> score in scores)
		{
			// The threshold is inclusive: with 0.6, scores 0.6 and 0.9 pass and 0.59 does not.
			if (score.Value >= threshold)
			{
				approvedIds.Add(score.Key);
			}
		}
		return approvedIds;
	}

	/// <summary>
	/// Tries shapes in order: a detail object's message or msg, a detail array of entries, a detail
	/// string, a top-level message, then error.message; null when none yields text or the body is
	/// not a JSON object.
	/// </summary>
	public static string TryExtractErrorMessage(string body)
	{
		if (string.IsNullOrWhiteSpace(body))
		{
			return null;
		}
		try
		{
			JObject root = JObject.Parse(body);
			JToken detail = root["detail"];
			JObject detailObject = detail as JObject;
			if (detailObject != null)
			{
				string detailMessage = detailObject.Value<string>("message") ?? detailObject.Value<string>("msg");
				if (!string.IsNullOrWhiteSpace(detailMessage))
				{
					return detailMessage;
				}
				// A detail object without message text returns null at once rather than trying the
				// top-level message.
				return null;
			}
			if (detail is JArray detailArray)
			{
				List<string> messages = detailArray.OfType<JObject>().Select(delegate(JObject entry)
				{
					string entryMessage = entry.Value<string>("msg");
					JArray location = entry["loc"] as JArray;
					// Each entry becomes its loc joined by dots plus its msg, e.g. loc
					// ["body","query"] with msg "field required" gives "body.query: field
					// required"; entries are then joined with "; ".
					string locationPath = ((location != null) ? string.Join(".", location.Select((JToken l) => l.ToString())) : null);
					return (!string.IsNullOrWhiteSpace(locationPath)) ? (locationPath + ": " + entryMessage) : entryMessage;
				}).Where((string m) => !string.IsNullOrWhiteSpace(m))
					.ToList();
				if (messages.Count != 0)
				{
					return string.Join("; ", messages);
				}
				return null;
			}
			if (detail != null && detail.Type == JTokenType.String)
			{
				return detail.Value<string>();
			}
			string result;
			if (root.Value<string>("message") == null)
			{
				JToken error = root["error"];
				result = ((error != null) ? error.Value<string>("message") : null);
			}
			else
			{
				result = root.Value<string>("message");
			}
			return string.IsNullOrWhiteSpace(result) ? null : result;
		}
		catch (JsonException)
		{
		}
		return null;
	}
}
