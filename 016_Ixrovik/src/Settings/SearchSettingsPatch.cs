using System.Text.Json.Serialization;

namespace Ixrovik.Settings;

/// <summary>
/// The administrator's search settings stored over the shipped ones. Each member is either specified or
/// unspecified; an unspecified member is left out when written and reads the shipped value.
/// </summary>
public class SearchSettingsPatch
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> EmbeddingsModelId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> EmbeddingsDimensions { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> InputsPerEmbeddingsRequest { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> ConcurrentEmbeddingsRequests { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<int?> EmbeddingsMaxInputTokens { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<SettingsId?> ValidationModelId { get; set; }
}
