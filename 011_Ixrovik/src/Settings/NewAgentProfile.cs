/*
 * Builds a new agent profile configuration from a requested name. The trimmed name must not be
 * blank, a key rule (the default one when null) turns it into a key, and that key must not clash
 * with an existing one. The name then seeds both the display title and the agent user display name
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Mvc;
using Ixrovik.Ai;

namespace Ixrovik.Settings;

internal static class NewAgentProfile
{
    internal const string DisplayTitleField = "Display Title";
    internal const string AgentUserDisplayNameField = "Agent User Display Name";

    internal static AgentProfileConfig Named(
        string? requestedName,
        SettingsKeyRule keyRule,
        IEnumerable<string> existingKeys)
    {
        var name = requestedName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Agent name is required");

        var key = (keyRule ?? SettingsKeyRule.Default).ProposeKey(name);
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Agent name contains no valid characters");
        // The duplicate check ignores case, so the key 'writer' is refused when 'Writer' already
        // exists. A null key list counts as empty.
        if ((existingKeys ?? Enumerable.Empty<string>()).Any(existing => string.Equals(existing, key, StringComparison.InvariantCultureIgnoreCase)))
            throw new InvalidOperationException($"Agent profile '{key}' already exists");

        return new()
        {
            Key = key,
            Fields =
            {
                [DisplayTitleField] = name,
                [AgentUserDisplayNameField] = name,
            },
        };
    }
}
