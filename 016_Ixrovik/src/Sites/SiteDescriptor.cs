/*
 * Wraps a site name and a case-insensitive string property map, exposing common keys as typed
 * accessors that fall back to empty strings or false.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Sites;

/// <summary>
/// Immutable properties of one configured site. Values remain strings at this boundary.
/// </summary>
public sealed class SiteDescriptor
{
    public SiteDescriptor(string name, IEnumerable<KeyValuePair<string, string>>? properties = null)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (properties != null)
        {
            // A later pair overwrites an earlier one whose key matches ignoring case, and null
            // values become empty strings.
            foreach (var pair in properties) values[pair.Key] = pair.Value ?? string.Empty;
        }
        // Name fills the "name" key only when that key is absent, so a supplied "Name" property is
        // kept even if it differs from Name.
        if (!values.ContainsKey("name")) values["name"] = name;
        Properties = values;
    }

    public string Name { get; }
    public IReadOnlyDictionary<string, string> Properties { get; }

    public string? this[string key] => Properties.TryGetValue(key, out var value) ? value : null;

    public string RootPath => this["rootPath"] ?? string.Empty;
    public string StartItem => this["startItem"] ?? string.Empty;
    /// <summary>
    /// Plain concatenation with no separator added: rootPath "/root" and startItem "/home" give
    /// "/root/home".
    /// </summary>
    public string StartPath => RootPath + StartItem;
    public string Language => this["language"] ?? string.Empty;
    public string DatabaseName => this["database"] ?? string.Empty;
    /// <summary>
    /// An empty or missing content property falls back to DatabaseName.
    /// </summary>
    public string ContentDatabaseName => string.IsNullOrEmpty(this["content"]) ? DatabaseName : this["content"]!;
    public string HostName => this["hostName"] ?? string.Empty;
    public string LoginPage => this["loginPage"] ?? string.Empty;
    public bool IsInternal => IsTrue(this["isInternal"]);
    public bool EnableWorkflow => IsTrue(this["enableWorkflow"]);

    public override string ToString() => Name;

    /// <summary>
    /// Accepts "true", "yes" and "on" in any casing and exactly "1"; everything else, including
    /// null, is false.
    /// </summary>
    private static bool IsTrue(string? value)
        => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(value, "1", StringComparison.Ordinal) ||
           string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
}
