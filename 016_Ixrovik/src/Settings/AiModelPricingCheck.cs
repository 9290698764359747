/*
 * Describes an AI model's settings, including optional per-million-token prices, and checks which
 * models lack the prices their kind needs. IsPricingMissing decides for one model and
 * DisplayNameOf picks its label. ModelsMissingPricing combines the two into a sorted,
 * de-duplicated list of names to report.
 */
namespace Ixrovik.Settings;

public class AiModelConfig
{
    public SettingsId Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public string DisplayName { get; set; }
    public AiModelKind Kind { get; set; }
    public Dictionary<string, string> AdditionalParameters { get; set; } = new();
    public List<string> Providers { get; set; } = [];
    public string Group { get; set; }
    public SettingsId? ProviderId { get; set; }
    public decimal? InputCostPerMillionTokens { get; set; }
    public decimal? OutputCostPerMillionTokens { get; set; }
    public decimal? CachedInputCostPerMillionTokens { get; set; }
    public decimal? CacheWriteCostPerMillionTokens { get; set; }
    public decimal? InputAudioCostPerMillionTokens { get; set; }
    public decimal? OutputAudioCostPerMillionTokens { get; set; }
    public decimal? OutputImageCostPerMillionTokens { get; set; }
    public decimal? BatchInputCostPerMillionTokens { get; set; }
    public decimal? InputTextTokenCostPerMillion { get; set; }
    public decimal? InputImageTokenCostPerMillion { get; set; }
    public decimal? OutputImageTokenCostPerMillion { get; set; }
    public string ProviderPricingJson { get; set; }
    public string ReasoningEffort { get; set; }
    public List<string> SupportedReasoningLevels { get; set; }
    public string ServiceTier { get; set; }
    public int? MaxResponseTokens { get; set; }
    public int? MaxContextWindowTokens { get; set; }
    public bool SupportsImageInput { get; set; }

    public AiModelConfig Clone()
    {
        // The dictionary and both lists are rebuilt so the copy can be edited independently. A
        // null SupportedReasoningLevels stays null.
        var clone = (AiModelConfig)MemberwiseClone();
        clone.AdditionalParameters = new Dictionary<string, string>(AdditionalParameters);
        clone.Providers = [.. Providers];
        clone.SupportedReasoningLevels = SupportedReasoningLevels is null ? null : [.. SupportedReasoningLevels];
        return clone;
    }
}

public static class AiModelPricingCheck
{
    public static bool IsPricingMissing(AiModelConfig model)
    {
        // A null model counts as not missing pricing, so it is never reported.
        if (model == null)
        {
            return false;
        }

        // Image models count as priced if any one of their three image-token prices is set, and
        // embeddings models need only an input price. Every other kind needs both input and output
        // prices, so a chat model with only an input price is reported.
        return model.Kind switch
        {
            AiModelKind.Image =>
                !model.InputTextTokenCostPerMillion.HasValue &&
                !model.InputImageTokenCostPerMillion.HasValue &&
                !model.OutputImageTokenCostPerMillion.HasValue,
            AiModelKind.Embeddings =>
                !model.InputCostPerMillionTokens.HasValue,
            _ =>
                !model.InputCostPerMillionTokens.HasValue || !model.OutputCostPerMillionTokens.HasValue
        };
    }

    public static string DisplayNameOf(AiModelConfig model)
    {
        if (model == null)
        {
            return string.Empty;
        }

        // The label falls back from DisplayName to ModelName to Key, skipping blank values. A
        // model with all three blank yields an empty string.
        if (!string.IsNullOrWhiteSpace(model.DisplayName))
        {
            return model.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(model.ModelName))
        {
            return model.ModelName;
        }

        return model.Key ?? string.Empty;
    }

    public static List<string> ModelsMissingPricing(IEnumerable<AiModelConfig> models)
    {
        // Names that come out empty are dropped. Names differing only in case collapse to the
        // first one seen, so "Alpha" and "alpha" are listed once.
        return (models ?? [])
            .Where(IsPricingMissing)
            .Select(DisplayNameOf)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
