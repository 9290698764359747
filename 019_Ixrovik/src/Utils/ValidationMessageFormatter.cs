/*
 * Rewrites broken-link validation messages into one canonical form and returns every other message
 * unchanged. The field list after the prefix is first split on commas, semicolons or line breaks.
 * If that yields a single entry, it is split instead into runs that start with a double
 * underscore. Repeated fields are then merged with a count.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixrovik.Utils
{
	public static class ValidationMessageFormatter
	{
		private const string BrokenLinksPrefix = "This item contains broken links in:";
		/// <summary>
		/// Matches from a __ lazily up to the whitespace before the next __ or the end, so
		/// "__Renderings __Final Renderings" gives "__Renderings" and "__Final Renderings".
		/// </summary>
		private static readonly Regex RepeatedSystemFieldPattern = new Regex("__.*?(?=(?:\\s+__)|$)", RegexOptions.Compiled);
		private static readonly Regex WhitespacePattern = new Regex("\\s+", RegexOptions.Compiled);

		public static string Normalize(string message)
		{
			if (string.IsNullOrWhiteSpace(message))
			{
				return message;
			}

			if (!message.StartsWith(BrokenLinksPrefix, StringComparison.OrdinalIgnoreCase))
			{
				return message;
			}

			var rawFields = message.Substring(BrokenLinksPrefix.Length).Trim();
			if (string.IsNullOrWhiteSpace(rawFields))
			{
				// A prefix with nothing after it comes back as the constant prefix, in its own
				// casing, even though the match above ignored case.
				return BrokenLinksPrefix;
			}

			var fields = ParseFields(rawFields);
			if (fields.Count == 0)
			{
				// If no field survives parsing, such as for ",,;", the original message is kept.
				return message;
			}

			var normalized = FormatFields(fields);
			return $"{BrokenLinksPrefix} {string.Join(", ", normalized)}";
		}

		private static List<string> ParseFields(string fieldSegment)
		{
			var delimitedFields = SplitDelimitedFields(fieldSegment);
			if (delimitedFields.Count > 1)
			{
				return delimitedFields;
			}

			var repeatedFields = ParseRepeatedSystemFields(fieldSegment);
			if (repeatedFields.Count > 1)
			{
				return repeatedFields;
			}

			// With zero or one delimited entry and no multi-entry regex split, the delimited
			// result stands, so a single plain field like "Title" is kept.
			return delimitedFields;
		}

		private static List<string> SplitDelimitedFields(string fieldSegment)
		{
			var result = new List<string>();
			var parts = fieldSegment.Split(new[] { ",", ";", "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var part in parts)
			{
				var normalized = NormalizeWhitespace(part);
				if (!string.IsNullOrWhiteSpace(normalized))
				{
					result.Add(normalized);
				}
			}

			return result;
		}

		private static List<string> ParseRepeatedSystemFields(string fieldSegment)
		{
			var result = new List<string>();
			var matches = RepeatedSystemFieldPattern.Matches(fieldSegment);
			if (matches.Count == 0)
			{
				return result;
			}

			foreach (Match match in matches)
			{
				var normalized = NormalizeWhitespace(match.Value);
				if (!string.IsNullOrWhiteSpace(normalized))
				{
					result.Add(normalized);
				}
			}

			return result;
		}

		private static List<string> FormatFields(List<string> fields)
		{
			// Case-insensitive keys turn "__Renderings, __renderings, Title" into "__Renderings
			// (x2), Title", keeping the first spelling and first-seen order.
			var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var displayOrder = new List<string>();

			foreach (var raw in fields)
			{
				var normalized = NormalizeWhitespace(raw);
				if (string.IsNullOrWhiteSpace(normalized))
				{
					continue;
				}

				if (!counts.ContainsKey(normalized))
				{
					counts[normalized] = 0;
					displayOrder.Add(normalized);
				}

				counts[normalized]++;
			}

			var output = new List<string>();
			foreach (var field in displayOrder)
			{
				var count = counts[field];
				output.Add(count > 1 ? $"{field} (x{count})" : field);
			}

			return output;
		}

		private static string NormalizeWhitespace(string value)
		{
			return WhitespacePattern.Replace(value ?? string.Empty, " ").Trim();
		}
	}
}
