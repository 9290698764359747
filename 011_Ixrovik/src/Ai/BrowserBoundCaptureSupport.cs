/*
 * Builds and checks the exact content target a page capture must match, and formats the error text
 * shown when a capture cannot proceed. A target comes from an agent's current context coordinates,
 * falling back to a second agent, or from explicit values. It is returned only if
 * IsExactContentTarget accepts it. The formatting helpers turn targets into short summaries and a
 * recommended load-item call, which BuildActionableError joins with the error code and message
 * into one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai
{
	[PreserveNames]
	public class CapturePageTargetContext
	{
		[Newtonsoft.Json.JsonProperty("coordinateVersion")]
		public int CoordinateVersion { get; set; }

		[Newtonsoft.Json.JsonProperty("store")]
		public string Store { get; set; }

		[Newtonsoft.Json.JsonProperty("itemId")]
		public string ItemId { get; set; }

		[Newtonsoft.Json.JsonProperty("itemName")]
		public string ItemName { get; set; }

		[Newtonsoft.Json.JsonProperty("itemPath")]
		public string ItemPath { get; set; }

		[Newtonsoft.Json.JsonProperty("language")]
		public string Language { get; set; }

		[Newtonsoft.Json.JsonProperty("version")]
		public int? Version { get; set; }

		[Newtonsoft.Json.JsonProperty("site")]
		public string Site { get; set; }

		[Newtonsoft.Json.JsonProperty("device")]
		public string Device { get; set; }

		[Newtonsoft.Json.JsonProperty("activeWorkspace")]
		public string ActiveWorkspace { get; set; }
	}

	public static class BrowserBoundCaptureSupport
	{
		public static CapturePageTargetContext BuildTargetContext(Agent primaryAgent, Agent fallbackAgent = null)
		{
			// Falls back to the second agent whenever the first yields no exact target, not only
			// when the first has no context.
			return BuildTargetContext(primaryAgent?.Context) ?? BuildTargetContext(fallbackAgent?.Context);
		}

		public static CapturePageTargetContext BuildTargetContext(string store, string itemId, string language, int? version)
		{
			// Site, Device, ItemName, ItemPath and ActiveWorkspace stay null on this path.
			var target = new CapturePageTargetContext
			{
				CoordinateVersion = 1,
				Store = store,
				ItemId = itemId,
				Language = language,
				Version = version
			};

			return IsExactContentTarget(target) ? target : null;
		}

		public static CapturePageTargetContext BuildTargetContext(AgentContextData context)
		{
			if (context == null)
			{
				return null;
			}

			var current = AgentContextCoordinates.Current(context);
			var itemId = current?.Id;
			// No current item id means no target.
			if (string.IsNullOrWhiteSpace(itemId))
			{
				return null;
			}

			var target = new CapturePageTargetContext
			{
				CoordinateVersion = 1,
				ItemId = itemId,
				Store = current.Database,
				ItemName = current?.Name,
				ItemPath = current?.Path,
				Language = current?.Language,
				Version = current?.Version,
				ActiveWorkspace = context.ActiveWorkspace
			};

			return IsExactContentTarget(target) ? target : null;
		}

		public static bool IsExactContentTarget(CapturePageTargetContext target)
		{
			// Rules: the item id is a non-empty GUID; the store is non-blank, at most 450
			// characters, has no outer whitespace and no NUL; the language is the same with a
			// 50-character limit and is not "*"; the version is present and not negative. Site,
			// Device and ActiveWorkspace are not checked. Example: the language " en" fails the
			// trim check.
			return target != null
				&& target.CoordinateVersion == 1
				&& Guid.TryParse(target.ItemId, out var parsedId)
				&& parsedId != Guid.Empty
				&& !string.IsNullOrWhiteSpace(target.Store)
				&& target.Store.Length <= 450
				&& target.Store == target.Store.Trim()
				&& target.Store.IndexOf('\0') < 0
				&& !string.IsNullOrWhiteSpace(target.Language)
				&& target.Language.Length <= 50
				&& target.Language != "*"
				&& target.Language == target.Language.Trim()
				&& target.Language.IndexOf('\0') < 0
				&& target.Version.HasValue
				&& target.Version.Value >= 0;
		}

		public static string BuildRecommendedAction(CapturePageTargetContext targetContext)
		{
			// Needs only item id and store; language and version are added when present. Example:
			// store "master", id X, language "en", version 2 gives "Call load-item with store
			// 'master', itemId 'X', language 'en', version 2, then retry capture."
			if (targetContext == null || string.IsNullOrWhiteSpace(targetContext.ItemId) || string.IsNullOrWhiteSpace(targetContext.Store))
			{
				return "Open the intended page in the page editor or viewer, then retry capture.";
			}

			var parts = new List<string>
			{
				$"Call load-item with store '{targetContext.Store}', itemId '{targetContext.ItemId}'"
			};

			if (!string.IsNullOrWhiteSpace(targetContext.Language))
			{
				parts.Add($"language '{targetContext.Language}'");
			}

			if (targetContext.Version.HasValue && targetContext.Version.Value >= 0)
			{
				parts.Add($"version {targetContext.Version.Value}");
			}

			return string.Join(", ", parts) + ", then retry capture.";
		}

		public static string BuildActionableError(string errorCode, string error, CapturePageTargetContext requiredContext, CapturePageTargetContext currentContext, string recommendedAction)
		{
			// The order is fixed: code, message, required context, current context, then action.
			// Blank parts are dropped and the rest are joined with single spaces.
			var segments = new List<string>();

			if (!string.IsNullOrWhiteSpace(errorCode))
			{
				segments.Add(errorCode.Trim());
			}

			if (!string.IsNullOrWhiteSpace(error))
			{
				segments.Add(error.Trim());
			}

			var requiredSummary = FormatTargetContext(requiredContext);
			if (!string.IsNullOrWhiteSpace(requiredSummary))
			{
				segments.Add($"Required context: {requiredSummary}");
			}

			var currentSummary = FormatTargetContext(currentContext);
			if (!string.IsNullOrWhiteSpace(currentSummary))
			{
				segments.Add($"Current context: {currentSummary}");
			}

			if (!string.IsNullOrWhiteSpace(recommendedAction))
			{
				segments.Add(recommendedAction.Trim());
			}

			return string.Join(" ", segments.Where(x => !string.IsNullOrWhiteSpace(x)));
		}

		public static string FormatTargetContext(CapturePageTargetContext context)
		{
			if (context == null)
			{
				return null;
			}

			var parts = new List<string>();

			// Only one identifier is shown, preferring path, then name, then id.
			if (!string.IsNullOrWhiteSpace(context.ItemPath))
			{
				parts.Add(context.ItemPath);
			}
			else if (!string.IsNullOrWhiteSpace(context.ItemName))
			{
				parts.Add(context.ItemName);
			}
			else if (!string.IsNullOrWhiteSpace(context.ItemId))
			{
				parts.Add(context.ItemId);
			}

			if (!string.IsNullOrWhiteSpace(context.Language))
			{
				parts.Add($"language {context.Language}");
			}

			if (!string.IsNullOrWhiteSpace(context.Store))
			{
				parts.Add($"store {context.Store}");
			}

			if (context.Version.HasValue && context.Version.Value >= 0)
			{
				parts.Add($"version {context.Version.Value}");
			}

			if (!string.IsNullOrWhiteSpace(context.Site))
			{
				parts.Add($"site {context.Site}");
			}

			if (!string.IsNullOrWhiteSpace(context.Device))
			{
				parts.Add($"device {context.Device}");
			}

			// Returns null rather than an empty string when nothing is set, so
			// BuildActionableError skips that segment.
			return parts.Count == 0 ? null : string.Join(", ", parts);
		}
	}
}
