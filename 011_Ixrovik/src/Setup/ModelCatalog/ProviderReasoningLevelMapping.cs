using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;

namespace Ixrovik.Setup.ModelCatalog;

/// <summary>
/// Provider-format translation of reasoning-level capability data into the canonical
/// ordered ladder of reasoning effort levels.
/// </summary>
public static class ProviderReasoningLevelMapping
{
    /// <summary>
    /// Derives the list of supported levels from an Anthropic model capabilities object.
    /// Returns an empty list when the model cannot control effort at all, and null when
    /// the capabilities are absent (unknown).
    /// </summary>
    public static List<string>? FromAnthropicCapabilities(JToken? capabilities)
    {
        if (capabilities == null || capabilities.Type == JTokenType.Null)
        {
            return null;
        }

        var effort = capabilities["effort"] as JObject;
        // An effort object whose "supported" is missing still goes on to the per-level checks;
        // only an explicit false yields no levels.
        if (effort == null || effort["supported"]?.Value<bool>() == false)
        {
            return new List<string>();
        }

        // The result follows ladder order, not the order keys appear in the capabilities object.
        return ReasoningEffortLevels.Ladder
            .Where(v => effort[v]?["supported"]?.Value<bool>() == true)
            .ToList();
    }

    /// <summary>
    /// Derives the list of accepted levels from an OpenRouter model object.
    /// Returns the canonical ladder when the supported efforts are null, an empty list
    /// when the model cannot reason at all, and null when reasoning is listed as a
    /// supported parameter without further detail.
    /// </summary>
    public static List<string>? FromOpenRouterModel(JToken? model)
    {
        if (model?["reasoning"] is JObject reasoning)
        {
            // A reasoning object without "supported_efforts" is read as no controllable effort,
            // which differs from an explicit null, which means every ladder level.
            if (!reasoning.TryGetValue("supported_efforts", out var efforts))
            {
                return new List<string>();
            }

            var supported = efforts.Type == JTokenType.Null
                ? ReasoningEffortLevels.Ladder.ToList()
                : ReasoningEffortLevels.Ladder
                    .Where(v => efforts is JArray canonical &&
                                canonical.Any(t => ReasoningEffortLevels.Normalize(t.ToString()) == v))
                    .ToList();

            if (reasoning["mandatory"]?.Value<bool>() == true)
            {
                // Mandatory reasoning cannot be turned off, so "none" is removed even from the
                // full ladder.
                supported.Remove("none");
            }

            return supported;
        }

        // Only consulted when no reasoning object exists.
        if (model?["supported_parameters"] is JArray parameters &&
            parameters.Any(v => v.ToString() == "reasoning"))
        {
            return null; // named but unspecified - any canonical value is plausible
        }

        return new List<string>();
    }

    /// <summary>
    /// Derives the list of supported levels from a provider model id.
    /// Used when the provider does not surface capabilities in its model endpoint.
    /// Returns null for unknown ids, and an empty list for families that don't
    /// reason at all.
    /// </summary>
    public static List<string>? FromOpenAiModelId(string? id)
    {
        id = ReasoningEffortLevels.Normalize(id);
        if (id == null)
        {
            return null;
        }

        // Keeps the last path segment, drops a trailing date such as "-2025-01-31", and turns
        // digit-dash-digit into a dot, so "openai/gpt-5-2-pro" becomes "gpt-5.2-pro".
        id = id.Split('/').Last();
        id = Regex.Replace(id, @"-\d{4}-\d{2}-\d{2}$", string.Empty);
        id = Regex.Replace(id, @"(?<=\d)-(?=\d)", ".");

        return id switch
        {
            "gpt-5.6" or "gpt-5.6-sol" or "gpt-5.6-terra" or "gpt-5.6-luna"
                => ReasoningEffortLevels.Parse("none|low|medium|high|xhigh|max"),
            "gpt-6-astra"
                => ReasoningEffortLevels.Parse("low|medium|high|xhigh|max"),
            "gpt-5.2-pro"
                => ReasoningEffortLevels.Parse("medium|high|xhigh"),
            "o1-mini" or "o1-preview"
                => new List<string>(),
            _ when Regex.IsMatch(id, @"^o[134](?:-mini)?$")
                => ReasoningEffortLevels.Parse("low|medium|high"),
            _ when Regex.IsMatch(id, @"^(gpt-4|gpt-3\.5|chatgpt-)")
                => new List<string>(),
            _ => null,
        };
    }
}
