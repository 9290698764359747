/*
 * Checks the reviewer settings rules, the manual catalog search and the canonical JSON hash.
 * ReviewerSettingsRules trims and filters group input and refuses bad input with an exception that
 * carries a code. ManualCatalog.Search requires every query word. IxrovikCanonicalJson hashes JSON
 * so that formatting and property order do not matter, while array order does.
 */
using Ixrovik.Settings;
using Xunit;

namespace Ixrovik.Tests.Core;

public class SettingsRulesTests
{
    [Fact]
    public void ReviewerGroupIsTrimmedAndRefusedForBadOrRepeatedAddresses()
    {
        // The key and email are trimmed and the empty reviewer is dropped. The empty guid is
        // discarded and the repeated id is kept once.
        var group = ReviewerSettingsRules.Normalize(new ReviewerGroupConfig
        {
            Key = "  Legal ",
            Reviewers = { new ReviewerConfig { Name = " Ana ", Email = " ana@example.com " }, new ReviewerConfig() },
            ReviewAgentProfileIds = { Guid.Empty, new Guid("11111111-1111-1111-1111-111111111111"), new Guid("11111111-1111-1111-1111-111111111111") },
        }, isDefault: false);

        Assert.Equal("Legal", group.Key);
        Assert.Equal("ana@example.com", Assert.Single(group.Reviewers).Email);
        Assert.Single(group.ReviewAgentProfileIds);

        // An email written with a display name is refused. A group without a key is refused unless
        // it is the default group, whose key stays empty.
        var invalid = Assert.Throws<ReviewerSettingsRefusedException>(() => ReviewerSettingsRules.Normalize(
            new ReviewerGroupConfig { Key = "x", Reviewers = { new ReviewerConfig { Name = "Bob", Email = "Bob <bob@example.com>" } } }, false));
        Assert.Equal("reviewer-email-invalid", invalid.Code);
        var unnamed = Assert.Throws<ReviewerSettingsRefusedException>(() => ReviewerSettingsRules.Normalize(new ReviewerGroupConfig(), false));
        Assert.Equal("group-name-required", unnamed.Code);
        Assert.Empty(ReviewerSettingsRules.Normalize(new ReviewerGroupConfig(), isDefault: true).Key);
    }

    [Fact]
    public void ReviewerNamesAndMappingsAreUnique()
    {
        var legalId = Guid.NewGuid();
        var groups = new[] { new ReviewerGroupConfig { Id = new SettingsId(legalId), Key = "Legal" } };
        var item = Guid.NewGuid();
        var existing = new[] { new ReviewerMappingConfig { TargetStore = "web", TargetSubtreeId = item, ReviewerGroupId = legalId } };

        // The same name in another case passes for the group's own id, but is refused as taken for
        // a different id.
        ReviewerSettingsRules.EnsureUniqueName(groups, "legal", legalId);
        Assert.Equal("group-name-taken", Assert.Throws<ReviewerSettingsRefusedException>(
            () => ReviewerSettingsRules.EnsureUniqueName(groups, "LEGAL", Guid.NewGuid())).Code);
        // The target store is trimmed before the duplicate check, and that check treats web and
        // Web as different stores.
        Assert.Equal("mapping-exists", Assert.Throws<ReviewerSettingsRefusedException>(
            () => ReviewerSettingsRules.NormalizeMapping(new ReviewerMappingConfig { TargetStore = " web ", TargetSubtreeId = item }, existing)).Code);
        Assert.Equal("Web", ReviewerSettingsRules.NormalizeMapping(new ReviewerMappingConfig { TargetStore = "Web", TargetSubtreeId = item }, existing).TargetStore);
    }

    [Fact]
    public void ManualSearchNeedsEveryWordAndRanksTitleHitsFirst()
    {
        var root = Guid.NewGuid();
        var catalog = new ManualCatalog(ManualTreeOrder.Arrange(new List<ManualSectionConfig>
        {
            new() { Id = root, Name = "agents", Title = "Agents", SortOrder = 1 },
            new() { Id = Guid.NewGuid(), ParentId = root, Name = "limits", Title = "Limits", Content = "How many agents run at once." },
            new() { Id = Guid.NewGuid(), ParentId = root, Name = "profiles", Title = "Agent profiles", Content = "Profiles decide what agents may do." },
        }));

        // "agent" finds all three sections, and the two with the word in their title rank above
        // Limits, which matches only in its content. The two-word query finds only the section
        // that contains both words, and its breadcrumb holds just its parent.
        var hits = catalog.Search("agent", 10);
        var both = catalog.Search("profiles agents", 10);

        Assert.Equal(new[] { "Agent profiles", "Agents", "Limits" }, hits.Select(hit => hit.Title));
        Assert.Equal(new[] { "Agents" }, Assert.Single(both).Breadcrumb);
        Assert.Empty(catalog.Search("  ", 10));
    }

    [Fact]
    public void CanonicalHashIgnoresFormattingAndPropertyOrder()
    {
        Assert.Equal(
            IxrovikCanonicalJson.ComputeJsonHash("{\"b\": [1, {\"y\":2,\"x\":1}], \"a\": \"t\"}"),
            IxrovikCanonicalJson.ComputeJsonHash("{\"a\":\"t\",\"b\":[1,{\"x\":1,\"y\":2}]}"));
        Assert.NotEqual(IxrovikCanonicalJson.ComputeJsonHash("[1,2]"), IxrovikCanonicalJson.ComputeJsonHash("[2,1]"));
        // Hashing an object gives the same result as hashing its JSON text.
        Assert.Equal(IxrovikCanonicalJson.ComputeHash(new { a = 1 }), IxrovikCanonicalJson.ComputeJsonHash("{ \"a\" : 1 }"));
    }
}
