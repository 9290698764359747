using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Agents.Memory;

/// <summary>
/// The rules every memory write and read shares: which scope an entry belongs to, how languages
/// and load modes are stored, which user owns personal memory, and what a valid entry holds.
/// </summary>
public static class AgentMemoryRules
{
    /// <summary>Shown in the prompt from the start.</summary>
    public const string PreLoaded = "PreLoaded";

    /// <summary>Advertised in the catalog and shown only once the agent loads it.</summary>
    public const string OnDemand = "OnDemand";

    private const int MaxTitleLength = 400;
    private const int MaxLanguagesLength = 400;

    /// <summary>Where a memory write goes: the user's personal memory, the current item, or a named item.</summary>
    public enum WriteScopeKind
    {
        User,
        Current,
        Explicit
    }

    /// <summary>The signed-in user owns personal memory; without one, the agent's user does.</summary>
    public static string ResolveMemoryUser(string userId, string agentUserId)
    {
        return string.IsNullOrWhiteSpace(userId) ? agentUserId : userId;
    }

    public static bool IsContentScoped(AgentMemoryEntry entry)
    {
        return entry?.ScopeId != null && entry.ScopeId.Value != Guid.Empty;
    }

    public static AgentMemoryScope DescribeScope(AgentMemoryEntry entry)
    {
        if (IsContentScoped(entry))
        {
            return AgentMemoryScope.Subtree;
        }

        return entry != null && !string.IsNullOrWhiteSpace(entry.UserId) && entry.ProfileId != null
            ? AgentMemoryScope.Personal
            : AgentMemoryScope.Unsupported;
    }

    public static string ResolveAuthor(AgentMemoryEntry entry)
    {
        return !string.IsNullOrWhiteSpace(entry.CreatedBy) ? entry.CreatedBy : entry.UserId ?? string.Empty;
    }

    /// <summary>An unknown or missing load mode is stored as <see cref="PreLoaded"/>.</summary>
    public static string NormalizeLoadMode(string loadMode)
    {
        return IsOnDemandMode(loadMode) ? OnDemand : PreLoaded;
    }

    public static bool IsOnDemand(AgentMemoryEntry entry)
    {
        return entry != null && IsOnDemandMode(entry.LoadMode);
    }

    private static bool IsOnDemandMode(string loadMode)
    {
        var compact = loadMode?.Replace("-", string.Empty).Replace("_", string.Empty).Trim();
        return string.Equals(compact, OnDemand, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Splits stored languages into trimmed, lower-cased, distinct codes; none means every language.</summary>
    public static IReadOnlyList<string> ParseLanguages(string languages)
    {
        if (string.IsNullOrWhiteSpace(languages))
        {
            return Array.Empty<string>();
        }

        return Clean(languages.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>The stored form: sorted codes joined by commas, or null for every language.</summary>
    public static string NormalizeLanguages(string languages)
    {
        return Join(ParseLanguages(languages));
    }

    public static string NormalizeLanguages(IReadOnlyList<string> languages)
    {
        return languages == null ? null : Join(Clean(languages));
    }

    public static bool AppliesToLanguage(string languages, string language)
    {
        var parsed = ParseLanguages(languages);
        return parsed.Count == 0
            || (!string.IsNullOrWhiteSpace(language) && parsed.Contains(language.Trim().ToLowerInvariant()));
    }

    /// <summary>Orders entries by their scope's place in the root-first ancestor chain, oldest first within a scope.</summary>
    public static List<AgentMemoryEntry> OrderBroadToSpecific(IEnumerable<AgentMemoryEntry> entries, List<Guid> ancestorChain)
    {
        return entries
            .OrderBy(entry => entry.ScopeId.HasValue ? ancestorChain.IndexOf(entry.ScopeId.Value) : -1)
            .ThenBy(entry => entry.CreatedDate)
            .ToList();
    }

    /// <summary>
    /// Reads the scope argument of a memory write: blank or "user" is personal memory, "current" the
    /// current item, a GUID a named item. Returns an error text, or null when the scope parses.
    /// </summary>
    public static string TryParseWriteScope(string scope, ref WriteScopeKind kind, ref Guid itemId)
    {
        var trimmed = scope?.Trim();

        if (string.IsNullOrEmpty(trimmed) || string.Equals(trimmed, "user", StringComparison.OrdinalIgnoreCase))
        {
            kind = WriteScopeKind.User;
            return null;
        }

        if (string.Equals(trimmed, "current", StringComparison.OrdinalIgnoreCase))
        {
            kind = WriteScopeKind.Current;
            return null;
        }

        if (Guid.TryParse(trimmed, out var parsed) && parsed != Guid.Empty)
        {
            kind = WriteScopeKind.Explicit;
            itemId = parsed;
            return null;
        }

        return $"Invalid scope \"{trimmed}\". Use \"user\", \"current\" or an item GUID.";
    }

    /// <summary>
    /// Checks an entry before it is stored. A personal entry needs its user and profile and takes no
    /// languages; content guidance needs its scope item. Returns an error text, or null when valid.
    /// </summary>
    public static string ValidateEntry(string title, string content, string userId, Guid? profileId, Guid? scopeId, IReadOnlyList<string> languages, string loadMode)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return "Memory content is required.";
        }

        if (title != null && title.Trim().Length > MaxTitleLength)
        {
            return $"The memory title may hold at most {MaxTitleLength} characters.";
        }

        if (!string.IsNullOrWhiteSpace(loadMode) && !IsOnDemandMode(loadMode) && !string.Equals(loadMode.Trim(), PreLoaded, StringComparison.OrdinalIgnoreCase))
        {
            return $"Unknown load mode \"{loadMode}\". Use \"{PreLoaded}\" or \"{OnDemand}\".";
        }

        bool contentScoped = scopeId != null && scopeId.Value != Guid.Empty;

        if (!contentScoped)
        {
            if (string.IsNullOrWhiteSpace(userId) || profileId == null || profileId.Value == Guid.Empty)
            {
                return "Personal memory needs a user and an agent profile.";
            }

            if (languages != null && languages.Count > 0)
            {
                return "Languages apply only to content guidance.";
            }

            return null;
        }

        if (languages != null && languages.Any(string.IsNullOrWhiteSpace))
        {
            return "Language codes must not be blank.";
        }

        if ((NormalizeLanguages(languages)?.Length ?? 0) > MaxLanguagesLength)
        {
            return $"The language list may hold at most {MaxLanguagesLength} characters.";
        }

        return null;
    }

    private static List<string> Clean(IEnumerable<string> languages)
    {
        return languages
            .Where(language => !string.IsNullOrWhiteSpace(language))
            .Select(language => language.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(language => language, StringComparer.Ordinal)
            .ToList();
    }

    private static string Join(IReadOnlyList<string> languages)
    {
        return languages.Count == 0 ? null : string.Join(",", languages);
    }
}
