/*
 * Checks the pure rules that memory entries follow: how a write scope string is parsed, how
 * languages and load modes are normalized before storing, what makes an entry valid, and how
 * entries are ordered from the root down to the item.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Agents.Memory;
using Xunit;

namespace Ixrovik.Tests.Agents;

/// <summary>
/// The rules memory writes and reads share: write scopes, stored languages and load modes, entry validation.
/// </summary>
public class AgentMemoryRulesTests
{
    /// <summary>
    /// Each case shows a parse: null and " USER " both give User, so trimming and case folding
    /// happen first; "current" gives Current, and a non-empty GUID gives Explicit.
    /// </summary>
    [Theory]
    [InlineData(null, AgentMemoryRules.WriteScopeKind.User)]
    [InlineData(" USER ", AgentMemoryRules.WriteScopeKind.User)]
    [InlineData("current", AgentMemoryRules.WriteScopeKind.Current)]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e", AgentMemoryRules.WriteScopeKind.Explicit)]
    public void WriteScopesParse(string scope, AgentMemoryRules.WriteScopeKind expected)
    {
        AgentMemoryRules.WriteScopeKind kind = default;
        Guid itemId = default;
        // A null return means the scope was accepted, and the kind is read from the ref argument.
        Assert.Null(AgentMemoryRules.TryParseWriteScope(scope, ref kind, ref itemId));
        Assert.Equal(expected, kind);
    }

    [Fact]
    public void UnknownOrEmptyScopesAreRefused()
    {
        AgentMemoryRules.WriteScopeKind kind = default;
        Guid itemId = default;
        // A name that is not a known scope is refused, and so is the all-zero GUID, even though it
        // parses as a GUID.
        Assert.NotNull(AgentMemoryRules.TryParseWriteScope("site", ref kind, ref itemId));
        Assert.NotNull(AgentMemoryRules.TryParseWriteScope(Guid.Empty.ToString(), ref kind, ref itemId));
    }

    [Fact]
    public void LanguagesAreStoredSortedLowerAndDistinct()
    {
        // " EN", "de" and "en" become "de,en": each is trimmed and lower-cased, the duplicate is
        // dropped, and the rest are sorted and joined with commas. An empty list is stored as null
        // rather than as an empty string.
        Assert.Equal("de,en", AgentMemoryRules.NormalizeLanguages(new List<string> { " EN", "de", "en" }));
        Assert.Null(AgentMemoryRules.NormalizeLanguages(new List<string>()));
        Assert.True(AgentMemoryRules.AppliesToLanguage("de,en", "EN"));
        Assert.False(AgentMemoryRules.AppliesToLanguage("de", "en"));
        // An entry with no stored languages applies to every language.
        Assert.True(AgentMemoryRules.AppliesToLanguage(null, "fr"));
    }

    [Fact]
    public void UnknownLoadModesAreStoredAsPreLoaded()
    {
        Assert.Equal(AgentMemoryRules.OnDemand, AgentMemoryRules.NormalizeLoadMode("on-demand"));
        Assert.Equal(AgentMemoryRules.PreLoaded, AgentMemoryRules.NormalizeLoadMode(null));
        // The stored spelling "OnDemand" counts as on demand, and "on-demand" normalizes to the
        // same constant.
        Assert.True(AgentMemoryRules.IsOnDemand(new AgentMemoryEntry { LoadMode = "OnDemand" }));
    }

    [Fact]
    public void PersonalEntriesNeedUserAndProfileAndTakeNoLanguages()
    {
        var profile = Guid.NewGuid();
        // A null result means valid. A personal entry needs both the user and the profile, and it
        // is refused once it is given a language list or blank content.
        Assert.Null(AgentMemoryRules.ValidateEntry("t", "c", "alice", profile, null, null, null));
        Assert.NotNull(AgentMemoryRules.ValidateEntry("t", "c", null, profile, null, null, null));
        Assert.NotNull(AgentMemoryRules.ValidateEntry("t", "c", "alice", profile, null, new[] { "en" }, null));
        Assert.NotNull(AgentMemoryRules.ValidateEntry("t", " ", "alice", profile, null, null, null));
        // An entry that names neither a user nor a profile, only a scope id, may carry languages
        // and a load mode.
        Assert.Null(AgentMemoryRules.ValidateEntry("t", "c", null, null, Guid.NewGuid(), new[] { "en" }, "OnDemand"));
    }

    [Fact]
    public void GuidanceIsOrderedFromRootToItem()
    {
        Guid root = Guid.NewGuid(), item = Guid.NewGuid();
        var near = new AgentMemoryEntry { ScopeId = item };
        var far = new AgentMemoryEntry { ScopeId = root };
        // The ancestry list runs root first, so the entry scoped to the root comes before the one
        // scoped to the item, whatever order the entries arrive in.
        var ordered = AgentMemoryRules.OrderBroadToSpecific(new[] { near, far }, new List<Guid> { root, item });
        Assert.Same(far, ordered[0]);
        Assert.Equal(AgentMemoryScope.Subtree, AgentMemoryRules.DescribeScope(near));
    }
}
