/*
 * Checks the shipped settings defaults and how SqlSettingsBackend merges stored patches over them,
 * with MemoryDocuments as the document store. The first test loads the defaults for every area and
 * has ShippedDefaultsExporter verify them. The others write patches through Update and read merged
 * settings through Get, showing that a cleared member falls back to its shipped value and unnamed
 * members keep theirs.
 */
using Ixrovik.Settings;
using Ixrovik.Settings.Export;
using Ixrovik.Settings.Sql;
using Xunit;

namespace Ixrovik.Tests.Core;

public class SettingsDefaultsTests
{
    [Fact]
    public void ShippedDefaultsLoadForEveryAreaInExporterForm()
    {
        var defaults = new SettingsDefaultsProvider();

        Assert.Equal(10, defaults.GetRootDefaults().TriggerPromptLimit);
        Assert.Equal(8100, defaults.GetSearchDefaults().EmbeddingsMaxInputTokens);
        Assert.Contains("{reviewTitle}", defaults.GetReviewsDefaults().InvitationEmailSubject);
        Assert.Equal(4, defaults.GetTranslationDefaults().MaxConcurrentTranslationJobs);
        Assert.Equal(120, defaults.GetMcpAccessDefaults().RequestsPerMinutePerGrant);
        Assert.Empty(defaults.GetUserManualDefaults());
        Assert.Empty(defaults.GetAgentProfileDefaults());
        Assert.Equal("agent-tools", defaults.GetAgentToolSchema().Area);
        // Each verification result must match, and its Diagnostic is shown when one does not.
        Assert.All(new ShippedDefaultsExporter(defaults).Verify(), result => Assert.True(result.Matches, result.Diagnostic));
        // A freshly generated id is not among the retired workspace defaults.
        Assert.False(RetiredSettingsDefaults.LoadEmbedded().Contains("workspaces", Guid.NewGuid()));
    }

    [Fact]
    public void StoredPatchMergesOverShippedDefaultsAndAClearFallsBack()
    {
        var backend = new SqlSettingsBackend(new MemoryDocuments(), new SettingsDefaultsProvider());

        // Two members are set together. The next patch names only EnvironmentLabel, with null,
        // which clears it.
        backend.Update(new RootSettingsPatch { EnvironmentLabel = PatchValue<string>.Of("Production"), MaxRunningAgents = PatchValue<int?>.Of(4) });
        var customized = backend.Get();
        backend.Update(new RootSettingsPatch { EnvironmentLabel = PatchValue<string>.Of(null) });

        Assert.Equal("Production", customized.EnvironmentLabel);
        Assert.Equal(4, customized.MaxRunningAgents);
        // This member was never patched, so the shipped value of 60 shows through.
        Assert.Equal(60, customized.TriggerPromptWindowSeconds);
        // After the clear the label reads as an empty string, MaxRunningAgents keeps 4, and the
        // stored overrides no longer specify the label.
        Assert.Equal(string.Empty, backend.Get().EnvironmentLabel);
        Assert.Equal(4, backend.Get().MaxRunningAgents);
        Assert.False(backend.GetOverrides().EnvironmentLabel.IsSpecified);
    }

    [Fact]
    public void McpAccessPatchKeepsShippedValuesItDoesNotName()
    {
        IMcpAccessSettingsStore store = new SqlSettingsBackend(new MemoryDocuments(), new SettingsDefaultsProvider());

        // This patch assigns plain values rather than PatchValue. Members it does not name keep
        // their shipped values, such as the 60-minute token lifetime.
        store.Update(new McpAccessConfigPatch { Enabled = true, AllowedOrigins = new List<string> { "https://claude.ai" } });
        var access = store.Get();

        Assert.True(access.Enabled);
        Assert.Equal(new[] { "https://claude.ai" }, access.AllowedOrigins);
        Assert.Equal(60, access.AccessTokenLifetimeMinutes);
        Assert.True(access.ExcludePreviewAndDemoUsers);
    }

    /// <summary>Settings documents kept in memory, with a revision per document.</summary>
    private sealed class MemoryDocuments : ISettingsDocumentStore
    {
        /// <summary>
        /// Rows are keyed by area and id. Each row holds its document with a revision that starts
        /// at 1 on insert and rises by one on each successful update.
        /// </summary>
        private readonly Dictionary<(string Area, Guid Id), SettingsDocument> _rows = new();

        public bool IsConfigured => true;
        /// <summary>
        /// Reads return copies, so changing a returned document leaves the stored row as it was. A
        /// missing row reads as null.
        /// </summary>
        public SettingsDocument Get(string area, Guid id) => _rows.TryGetValue((area, id), out var row) ? Copy(row) : null!;
        /// <summary>
        /// The unit-of-work overloads ignore the unit of work and act on the same dictionary
        /// immediately.
        /// </summary>
        public SettingsDocument Get(ISettingsUnitOfWork unitOfWork, string area, Guid id) => Get(area, id);
        public IReadOnlyList<SettingsDocument> GetArea(string area) => _rows.Values.Where(row => row.Area == area).Select(Copy).ToList();
        public IReadOnlyList<SettingsDocument> GetArea(ISettingsUnitOfWork unitOfWork, string area) => GetArea(area);

        public bool TryInsert(string area, Guid id, string json)
        {
            if (_rows.ContainsKey((area, id))) return false;
            _rows[(area, id)] = new SettingsDocument { Area = area, Id = id, Json = json, Revision = 1 };
            return true;
        }

        public bool TryInsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json) => TryInsert(area, id, json);

        public bool TryUpdateWithRevision(string area, Guid id, string json, int expectedRevision)
        {
            // An update fails, leaving the row unchanged, when the row is missing or its revision
            // differs from the expected one.
            if (!_rows.TryGetValue((area, id), out var row) || row.Revision != expectedRevision) return false;
            _rows[(area, id)] = new SettingsDocument { Area = area, Id = id, Json = json, Revision = row.Revision + 1 };
            return true;
        }

        public bool TryUpdateWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json, int expectedRevision)
            => TryUpdateWithRevision(area, id, json, expectedRevision);

        /// <summary>
        /// A row is removed only when it exists and its revision matches.
        /// </summary>
        public bool TryDeleteWithRevision(string area, Guid id, int expectedRevision)
            => _rows.TryGetValue((area, id), out var row) && row.Revision == expectedRevision && _rows.Remove((area, id));

        public bool TryDeleteWithRevision(ISettingsUnitOfWork unitOfWork, string area, Guid id, int expectedRevision)
            => TryDeleteWithRevision(area, id, expectedRevision);

        public void Upsert(string area, Guid id, string json)
        {
            // Insert is tried first. For an existing row the update passes that row's current
            // revision, so the new JSON replaces the old.
            if (!TryInsert(area, id, json)) TryUpdateWithRevision(area, id, json, _rows[(area, id)].Revision);
        }

        public void Upsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json) => Upsert(area, id, json);
        public void Delete(string area, Guid id) => _rows.Remove((area, id));
        public void Delete(ISettingsUnitOfWork unitOfWork, string area, Guid id) => Delete(area, id);

        private static SettingsDocument Copy(SettingsDocument row)
            => new() { Area = row.Area, Id = row.Id, Json = row.Json, Revision = row.Revision };
    }
}
