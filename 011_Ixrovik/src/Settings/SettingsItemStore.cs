/*
 * Defines a settings domain's path scope, which matches a path against any of its roots
 * case-insensitively, and a plain result holder for a replica drain wait.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixrovik.Settings;

/// <summary>Immutable path prefixes owned by one settings domain.</summary>
public sealed class SettingsItemScope
{
    public SettingsItemScope(params string[] roots)
    {
        Roots = (roots ?? Array.Empty<string>()).Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(root => root.TrimEnd('/')).ToList();
    }

    public IReadOnlyList<string> Roots { get; }

    /// <summary>
    /// A path matches a root exactly or below it at a slash boundary. Root 'a/b' matches 'A/b/c'
    /// but not 'a/bc'. Trailing slashes were stripped from roots in the constructor.
    /// </summary>
    public bool Contains(string path)
        => !string.IsNullOrWhiteSpace(path) && Roots.Any(root =>
            path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase));
}

/// <summary>Result of waiting for replica catch-up for a settings item domain.</summary>
public sealed class SettingsItemDrainResult
{
    public string? SnapshotHash { get; set; }
    public int Attempts { get; set; }
    public int ItemVersions { get; set; }
}
