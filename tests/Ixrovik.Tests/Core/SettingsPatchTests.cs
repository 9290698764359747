/*
 * Checks the settings patch types built on PatchValue, where a member is unspecified, set to a
 * value, or cleared by sending null. RootSettingsMerge.Overlay folds a new patch into a stored
 * one, and Apply lays the result over defaults. System.Text.Json leaves unspecified members out,
 * and Newtonsoft.Json binds a sent null as a clear. McpAccessConfigMerge overlays plain members
 * instead.
 */
using Ixrovik.Settings;
using Xunit;

namespace Ixrovik.Tests.Core;

public class SettingsPatchTests
{
    [Fact]
    public void OverlayKeepsUnsentFieldsAndClearingFallsBackToTheShippedValue()
    {
        var defaults = new RootSettings { EnvironmentLabel = "shipped", MaxRunningAgents = 0, ShowMinimap = true };
        // A null stored patch stands for nothing stored, so the first overlay holds just the sent
        // members.
        var stored = RootSettingsMerge.Overlay(null, new RootSettingsPatch
        {
            EnvironmentLabel = PatchValue<string>.Of("Staging"),
            MaxRunningAgents = PatchValue<int?>.Of(3),
        });

        // The clear makes EnvironmentLabel unspecified rather than null, so Apply falls back to
        // "shipped". MaxRunningAgents keeps 3 because this patch does not name it.
        var updated = RootSettingsMerge.Overlay(stored, new RootSettingsPatch
        {
            EnvironmentLabel = PatchValue<string>.Of(null),
            ShowMinimap = PatchValue<bool?>.Of(false),
        });
        var effective = RootSettingsMerge.Apply(defaults, updated);

        Assert.False(updated.EnvironmentLabel.IsSpecified);
        Assert.True(updated.MaxRunningAgents.IsSpecified);
        Assert.Equal("shipped", effective.EnvironmentLabel);
        Assert.Equal(3, effective.MaxRunningAgents);
        Assert.False(effective.ShowMinimap);
        // Apply leaves the defaults object unchanged.
        Assert.Equal("shipped", defaults.EnvironmentLabel);
        Assert.True(defaults.ShowMinimap);
    }

    [Fact]
    public void StoredPatchJsonLeavesOutUnspecifiedFieldsAndReadsBackWhatWasSent()
    {
        var patch = new SearchSettingsPatch
        {
            EmbeddingsDimensions = PatchValue<int?>.Of(1536),
            ValidationModelId = PatchValue<SettingsId?>.Of(null),
            EmbeddingsModelId = PatchValue<SettingsId?>.Of(new SettingsId(new Guid("0b5a7f1e-3c41-4a4e-9b59-1d2a3c4d5e6f"))),
        };

        var json = System.Text.Json.JsonSerializer.Serialize(patch);
        var read = System.Text.Json.JsonSerializer.Deserialize<SearchSettingsPatch>(json)!;

        // The cleared id serializes as null while unspecified members are left out. Read back, the
        // null is a clear again.
        Assert.Equal("{\"EmbeddingsModelId\":\"0b5a7f1e-3c41-4a4e-9b59-1d2a3c4d5e6f\",\"EmbeddingsDimensions\":1536,\"ValidationModelId\":null}", json);
        Assert.Equal(1536, read.EmbeddingsDimensions.Value);
        Assert.Equal(patch.EmbeddingsModelId.Value, read.EmbeddingsModelId.Value);
        Assert.True(read.ValidationModelId.IsClear);
        Assert.False(read.InputsPerEmbeddingsRequest.IsSpecified);
    }

    [Fact]
    public void RequestBodyBindsSentNullAsClearAndAbsentAsUnspecified()
    {
        var cleared = Newtonsoft.Json.JsonConvert.DeserializeObject<RootSettingsPatch>("{\"EnvironmentColor\":null,\"TriggerPromptLimit\":7}")!;

        Assert.True(cleared.EnvironmentColor.IsClear);
        Assert.Equal(7, cleared.TriggerPromptLimit.Value);
        Assert.False(cleared.EnvironmentLabel.IsSpecified);
    }

    [Fact]
    public void McpAccessOverlayReplacesOnlySentMembersAndAnEmptyListClears()
    {
        var stored = new McpAccessConfigPatch { Enabled = true, AllowedOrigins = new List<string> { "https://claude.ai" }, MaxDynamicClients = 10 };

        // The empty list replaces the stored origins and 20 replaces 10. Enabled, absent from this
        // patch, stays true, and the never-set Instructions member stays out of the JSON.
        var merged = McpAccessConfigMerge.Overlay(stored, new McpAccessConfigPatch { AllowedOrigins = new List<string>(), MaxDynamicClients = 20 });

        Assert.True(merged.Enabled);
        Assert.Empty(merged.AllowedOrigins!);
        Assert.Equal(20, merged.MaxDynamicClients);
        Assert.DoesNotContain("Instructions", System.Text.Json.JsonSerializer.Serialize(merged));
    }
}
