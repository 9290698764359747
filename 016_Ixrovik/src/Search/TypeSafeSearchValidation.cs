/*
 * Classifies provider type strings and resolves the relevance threshold for accepting scored
 * candidates. Provider checks trim and ignore case, so " TypeSafe " matches. The threshold comes
 * from an explicit configured value, then a relevance_threshold parameter, then 0.6.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrovik.Search;

public static class TypeSafeSearchValidation
{
	public const string ProviderTypeId = "typesafe";

	public const string DefaultModelName = "jev-latest";

	public const string DefaultBaseUrl = "https://api.typesafe.ai/v1";

	public const string RelevanceThresholdParameter = "relevance_threshold";

	public const double DefaultRelevanceThreshold = 0.6;

	public const string OpenRouterProviderTypeId = "openrouter";

	public const string OpenRouterDefaultBaseUrl = "https://openrouter.ai/api/v1";

	public static bool IsTypeSafeProvider(string providerType)
	{
		if (providerType != null && providerType.Trim().Equals("typesafe", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		return false;
	}

	public static bool IsOpenRouterProvider(string providerType)
	{
		if (providerType != null && providerType.Trim().Equals("openrouter", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// True for the typesafe provider in every case, and for openrouter only when isDecisionModel
	/// is set; any other type yields false.
	/// </summary>
	public static bool UsesSystemOne(string providerType, bool isDecisionModel)
	{
		if (!IsTypeSafeProvider(providerType))
		{
			if (isDecisionModel)
			{
				return IsOpenRouterProvider(providerType);
			}
			return false;
		}
		return true;
	}

	public static string ServiceName(string providerType)
	{
		if (!IsOpenRouterProvider(providerType))
		{
			return "TypeSafe";
		}
		return "OpenRouter";
	}

	public static double ResolveRelevanceThreshold(string configuredThreshold, IDictionary<string, string> additionalParameters)
	{
		if (TryParseThreshold(configuredThreshold, out var threshold))
		{
			return threshold;
		}
		return ResolveRelevanceThreshold(additionalParameters);
	}

	public static double ResolveRelevanceThreshold(IDictionary<string, string> additionalParameters)
	{
		if (additionalParameters == null)
		{
			return 0.6;
		}
		// Keys match ignoring case; with no match FirstOrDefault gives a default pair whose null
		// Value fails parsing, so 0.6 is returned.
		KeyValuePair<string, string> parameter = additionalParameters.FirstOrDefault((KeyValuePair<string, string> p) => string.Equals(p.Key, "relevance_threshold", StringComparison.OrdinalIgnoreCase));
		if (!TryParseThreshold(parameter.Value, out var threshold))
		{
			return 0.6;
		}
		return threshold;
	}

	private static bool TryParseThreshold(string raw, out double threshold)
	{
		threshold = 0.0;
		if (string.IsNullOrWhiteSpace(raw))
		{
			return false;
		}
		// Invariant culture with Float style: "0.75" and "7.5e-1" both parse to 0.75, while "0,75"
		// fails.
		if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out threshold))
		{
			return false;
		}
		// Only values in (0, 1] pass; e.g. "1.5", "0" or NaN give false, so the caller falls back.
		if (!double.IsNaN(threshold) && threshold > 0.0)
		{
			return threshold <= 1.0;
		}
		return false;
	}
}
