/*
 * Checks the IxrovikSettings facade against stub root and quick-action stores. It covers the
 * defaults used when no store is given, fresh reads of root settings on each call, and quick
 * actions sorted by SortOrder with their parameter JSON parsed into typed values.
 * ParseCommandParameters returns an empty result for text it cannot read as a JSON object.
 */
using Ixrovik.Settings;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// The editor's settings facade over the typed settings stores.
/// </summary>
public class IxrovikSettingsTests
{
    /// <summary>
    /// Get returns whatever Settings holds at that moment, so a test can swap it after the facade
    /// is built.
    /// </summary>
    private sealed class RootStore : IRootSettingsStore
    {
        public RootSettings Settings { get; set; } = new RootSettings();
        public RootSettings Get() => Settings;
        public void Update(RootSettingsPatch patch) { }
        public RootSettingsPatch GetOverrides() => null;
        public IReadOnlyCollection<string> UnsupportedMembers { get; } = Array.Empty<string>();
    }

    private sealed class QuickActions : IHomeQuickActionStore
    {
        public List<HomeQuickActionConfig> Actions { get; } = new();
        public IReadOnlyList<HomeQuickActionConfig> GetAll() => Actions;
    }

    /// <summary>
    /// Stores left null reach the facade as null, and it answers their getters with defaults.
    /// </summary>
    private static IxrovikSettings Settings(IRootSettingsStore root = null, IHomeQuickActionStore actions = null)
        => new(root, null, null, null, null, null, null, null, actions, null);

    [Fact]
    public void WithoutStoredSettingsTheShippedDefaultsApply()
    {
        var settings = Settings();

        Assert.False(settings.IsolateSessions());
        Assert.True(settings.ShowMinimap());
        Assert.Equal(100, settings.GetMaxImportExportSizeKB());
        Assert.Equal(768, settings.GetEmbeddingsDimensions());
        Assert.Equal(30, settings.GetTextCompletionWordCount());
        Assert.Null(settings.GetDefaultImageModel());
        Assert.Empty(settings.GetWorkspaceSettings());
        Assert.Empty(settings.GetHelpTopics());
    }

    [Fact]
    public void StoredRootSettingsAreReadOnEveryCall()
    {
        var root = new RootStore();
        var settings = Settings(root);

        // The settings change after construction, so these asserts pass only if each call reads
        // the store instead of a cached copy.
        root.Settings = new RootSettings { IsolateSessions = true, MaxImportExportSizeKB = 512 };

        Assert.True(settings.IsolateSessions());
        Assert.Equal(512, settings.GetMaxImportExportSizeKB());
    }

    [Fact]
    public void HomeQuickActionsComeInSortOrderWithTypedParameters()
    {
        var actions = new QuickActions();
        actions.Actions.Add(new HomeQuickActionConfig { Id = new SettingsId(Guid.NewGuid()), Title = "Second", SortOrder = 2 });
        // The JSON is wrapped in single quotes and is still read. The whole number comes back as a
        // long, the boolean as a bool, and 1.5 as the string "1.5".
        actions.Actions.Add(new HomeQuickActionConfig
        {
            Id = new SettingsId(Guid.NewGuid()),
            Title = "First",
            SortOrder = 1,
            CommandParametersJson = "'{\"count\":5,\"open\":true,\"ratio\":1.5,\"name\":\"x\"}'"
        });

        var quick = Settings(actions: actions).GetHomeQuickActions();

        Assert.Equal(new[] { "First", "Second" }, quick.Select(action => action.Title));
        Assert.Equal(5L, quick[0].Settings["count"]);
        Assert.Equal(true, quick[0].Settings["open"]);
        Assert.Equal("1.5", quick[0].Settings["ratio"]);
        Assert.Equal("x", quick[0].Settings["name"]);
        // An action without parameter JSON gets an empty settings map.
        Assert.Empty(quick[1].Settings);
    }

    /// <summary>
    /// Plain text, a JSON array and a lone quote all give no settings.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("'")]
    public void MalformedCommandParametersGiveNoSettings(string json)
    {
        Assert.Empty(IxrovikSettings.ParseCommandParameters(json));
    }
}
