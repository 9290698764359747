/*
 * Turns prefixed connection strings into a cached list of rendering host entries and answers
 * lookups by host name, site, content type and preview store. GetEntries reads raw entries from
 * the source delegate and hands them to Parse. Parse runs ParseEntry on each entry, settles
 * repeated names and warns when hosts share a site. The result is then kept under a lock for the
 * cache lifetime. The lookups read entries through GetEntries of this registry or of a given one,
 * and take the first match in list order within each of their rules. Bad entries or settings are
 * reported through the optional trace log and dropped.
 */
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Ixrovik.UrlProviders;

public class RenderingHostRegistry : IRenderingHostRegistry
{
    /// <summary>
    /// Names of connection strings that describe hosts start with this prefix, compared ignoring
    /// case; what follows it becomes the host's short name.
    /// </summary>
    public const string ConnectionStringNamePrefix = "ixrovik.host.";

    public const string ProxyBasePath = "/ixrovik/proxy";

    private const string FileOrigin = "connection-string";

    /// <summary>
    /// Both forms are handed, together with the prefix, to the configuration reader in
    /// ReadConfiguredEntries.
    /// </summary>
    private static readonly string[] EnvironmentNames = new[] { "ixrovik_host_", ConnectionStringNamePrefix };

    /// <summary>
    /// A lower-case letter, then up to 31 characters that are lower-case letters, digits or hyphens
    /// each followed by a letter or digit, so at most 32 characters with no doubled or trailing
    /// hyphen: "docs-v2" passes, while "docs--v2", "docs-" and "2docs" fail; \z also rejects a
    /// trailing newline.
    /// </summary>
    private static readonly Regex NamePattern = new Regex(@"^[a-z](?:[a-z0-9]|-(?=[a-z0-9])){0,31}\z",
                                                          RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const string EnvironmentOrigin = "environment";

    /// <summary>
    /// Keys recognised in a host's connection string, matched ignoring case; any other key only
    /// produces a warning.
    /// </summary>
    private static readonly string[] KnownValueKeys = { "url", "mode", "sites", "sourcepath", "editorsecret", "previewticket", "previewstores", "previewkey", "types", "route", "publicorigin" };

    /// <summary>
    /// Must stay the same text as the pattern of NamePattern, which is what IsValidName actually
    /// checks.
    /// </summary>
    public const string NamePatternText = @"^[a-z](?:[a-z0-9]|-(?=[a-z0-9])){0,31}\z";

    public const string NameRule = "a lower-case letter first, then lower-case letters, digits or single hyphens, no hyphen at the end (at most 32)";

    /// <summary>
    /// Shortest previewKey, counted after trimming, with which previewTicket=on is accepted.
    /// </summary>
    public const int MinimumPreviewKeyLength = 32;

    private readonly ITraceLog? _traceLog;

    private readonly Func<IEnumerable<RawConfigEntry>> _source;

    private readonly TimeSpan _cacheTtl;

    private readonly object _sync = new object();

    /// <summary>
    /// Last parsed list, null until the first read or after Invalidate; read and written only under
    /// _sync.
    /// </summary>
    private IReadOnlyList<RenderingHostEntry>? _snapshot;

    private DateTime _snapshotAtUtc;

    public static Boolean IsValidName(String? name) => name != null && NamePattern.IsMatch(name);

    /// <summary>
    /// Reads the live configuration and keeps each parsed list for 30 seconds.
    /// </summary>
    public RenderingHostRegistry(ITraceLog? traceLog)
        : this(traceLog, ReadConfiguredEntries, TimeSpan.FromSeconds(30))
    {
    }

    public RenderingHostRegistry(ITraceLog? traceLog, Func<IEnumerable<RawConfigEntry>> source, TimeSpan cacheTtl)
    {
        _traceLog = traceLog;
        // A null source falls back to the configured connection strings.
        _source = source ?? ReadConfiguredEntries;
        // A TTL of zero or less makes every GetEntries call read and parse again, because the age
        // check can never be below it.
        _cacheTtl = cacheTtl;
    }

    public IReadOnlyList<RenderingHostEntry> GetEntries()
    {
        // The lock makes the check, the read and the store one step, so concurrent callers share
        // one parse instead of each replacing the snapshot.
        lock (_sync)
        {
            // With the default 30 s, a list built 10 s ago is returned as is, while one built 31 s
            // ago is rebuilt here.
            if (_snapshot != null && DateTime.UtcNow - _snapshotAtUtc < _cacheTtl)
            {
                return _snapshot;
            }

            IEnumerable<RawConfigEntry> raw;
            try
            {
                // A source that returns null counts as having no entries.
                raw = _source() ?? Enumerable.Empty<RawConfigEntry>();
            }
            catch (Exception ex)
            {
                _traceLog?.Warn<RenderingHostRegistry>("Failed to read rendering host connection strings: " + ex.Message);
                // A failed read still stores an empty list and its timestamp below, so no host
                // resolves until the TTL passes or Invalidate is called.
                raw = Enumerable.Empty<RawConfigEntry>();
            }

            _snapshot = Parse(raw, _traceLog);
            _snapshotAtUtc = DateTime.UtcNow;
            return _snapshot;
        }
    }

    /// <summary>
    /// Makes the next GetEntries read and parse again; the lock makes it wait for a rebuild already
    /// in progress.
    /// </summary>
    public void Invalidate()
    {
        lock (_sync)
        {
            _snapshot = null;
        }
    }

    public RenderingHostEntry? FindByName(String name)
    {
        if (String.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Trimmed and compared ignoring case, so " Docs " finds the entry named "docs".
        String normalized = name.Trim();
        return GetEntries().FirstOrDefault(entry => String.Equals(entry.Name, normalized, StringComparison.OrdinalIgnoreCase));
    }

    public RenderingHostEntry? FindBySite(params String?[] siteCandidates)
    {
        if (siteCandidates == null || siteCandidates.Length == 0)
        {
            return null;
        }

        // Blank candidates are dropped and the rest trimmed; if none remain there is nothing to
        // match.
        List<String> candidates = siteCandidates.Where(candidate => !String.IsNullOrWhiteSpace(candidate))
                                                .Select(candidate => candidate!.Trim())
                                                .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // Only entries with no Types take part, so a host bound to content types is never picked
        // by site alone; among the rest, the first in list order with any site matching any
        // candidate wins.
        return GetEntries().FirstOrDefault(entry => (entry.Types == null || entry.Types.Count == 0) && entry.Sites.Any(site => candidates.Any(candidate => SiteKeyMatches(site, candidate))));
    }

    public static RenderingHostEntry? FindForType(IRenderingHostRegistry? registry, String? typeKey, params String?[] siteCandidates)
    {
        if (registry == null)
        {
            return null;
        }

        // With a type key, two typed rules are tried before the untyped site lookup; a blank key
        // goes straight to FindBySite.
        if (!String.IsNullOrWhiteSpace(typeKey))
        {
            List<String> candidates = (siteCandidates ?? new String?[0]).Where(candidate => !String.IsNullOrWhiteSpace(candidate))
                                                                         .Select(candidate => candidate!.Trim())
                                                                         .ToList();
            // Type names are compared case-sensitively, and typeKey is not trimmed.
            List<RenderingHostEntry> typed = registry.GetEntries().Where(entry => entry.Types != null && entry.Types.Contains(typeKey!, StringComparer.Ordinal)).ToList();
            // First rule: a host that lists this type and has a site matching a candidate.
            RenderingHostEntry? bySite = typed.FirstOrDefault(entry => entry.Sites.Any(site => candidates.Any(candidate => SiteKeyMatches(site, candidate))));
            if (bySite != null)
            {
                return bySite;
            }

            // Second rule: a host that lists this type and has no sites, so it serves the type for
            // any site.
            RenderingHostEntry? typeOnly = typed.FirstOrDefault(entry => entry.Sites.Count == 0);
            if (typeOnly != null)
            {
                return typeOnly;
            }
        }

        // Last rule, also reached when no typed host fits: the untyped site lookup with the
        // original candidates.
        return registry.FindBySite(siteCandidates);
    }

    public static RenderingHostEntry? FindForStore(IRenderingHostRegistry? registry, String? storeId, Func<String, String?>? storeIdOf)
    {
        if (registry == null || String.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        // Only hosts with neither sites nor types can serve a store; among those, the first whose
        // previewStores names the store wins, and a null PreviewStores counts as empty.
        return registry.GetEntries().FirstOrDefault(entry => entry.Sites == null || entry.Sites.Count == 0 ? (entry.Types == null || entry.Types.Count == 0 ? (entry.PreviewStores ?? new List<String>()).Any(name => NamesStore(name, storeId, storeIdOf)) : false) : false);
    }

    private static Boolean NamesStore(String? name, String storeId, Func<String, String?>? storeIdOf)
    {
        if (String.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // A configured name that equals the store id after trimming matches without calling
        // storeIdOf.
        if (String.Equals(name!.Trim(), storeId, StringComparison.Ordinal))
        {
            return true;
        }

        String? configured;
        try
        {
            // Otherwise storeIdOf maps the configured name to a store id; a null delegate, a null
            // result or a thrown exception each mean no match.
            configured = storeIdOf?.Invoke(name.Trim());
        }
        catch (Exception)
        {
            configured = null;
        }

        return String.Equals(configured, storeId, StringComparison.Ordinal);
    }

    private static Boolean SiteKeyMatches(String siteKey, String candidate)
    {
        // A key starting with "/" is a path prefix matched on segment boundaries, ignoring case:
        // "/docs/" matches "/docs", "/DOCS/" and "/docs/a" but not "/docsx" or "docs"; the key "/"
        // trims to empty and so matches any candidate starting with "/".
        if (siteKey.StartsWith("/", StringComparison.Ordinal))
        {
            if (!candidate.StartsWith("/", StringComparison.Ordinal))
            {
                return false;
            }

            String site = siteKey.TrimEnd('/');
            return String.Equals(candidate.TrimEnd('/'), site, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(site + "/", StringComparison.OrdinalIgnoreCase);
        }

        // Any other key, such as a host name, must equal the whole candidate, ignoring case.
        return String.Equals(siteKey, candidate, StringComparison.OrdinalIgnoreCase);
    }

    public static List<RenderingHostEntry> Parse(IEnumerable<RawConfigEntry> rawEntries, ITraceLog? traceLog)
    {
        List<RenderingHostEntry> entries = new List<RenderingHostEntry>();
        // Raw order matters, because it decides which repeated name survives and which host keeps
        // a shared site.
        foreach (RawConfigEntry rawEntry in rawEntries)
        {
            RenderingHostEntry? parsed = ParseEntry(rawEntry, traceLog);
            if (parsed == null)
            {
                continue;
            }

            // Names clash ignoring case, though GetShortName has already lower-cased them.
            Int32 existingIndex = entries.FindIndex(entry => String.Equals(entry.Name, parsed.Name, StringComparison.OrdinalIgnoreCase));
            if (existingIndex < 0)
            {
                entries.Add(parsed);
            }
            else if (String.Equals(entries[existingIndex].Origin, parsed.Origin, StringComparison.OrdinalIgnoreCase))
            {
                // Same name from the same origin: the first entry stays and the later one is
                // dropped with a warning.
                if (traceLog != null)
                {
                    traceLog.Warn<RenderingHostRegistry>($"Duplicate rendering host '{parsed.Name}' in {parsed.Origin} configuration; keeping the first entry.");
                }
            }
            else
            {
                // Same name from a different origin: the later entry replaces the earlier one in
                // its position, so for origins A then B, B's entry is kept.
                entries[existingIndex] = parsed;
            }
        }

        // Only warns; the earlier entry keeps the site, because the lookups take the first match.
        WarnOnSiteCollisions(entries, traceLog);
        return entries;
    }

    private static RenderingHostEntry? ParseEntry(RawConfigEntry rawEntry, ITraceLog? traceLog)
    {
        // Connection strings without the "ixrovik.host." prefix are skipped silently; only
        // prefixed ones with bad content produce warnings.
        String? shortName = GetShortName(rawEntry.Name);
        if (shortName == null)
        {
            return null;
        }

        // Checked after lower-casing, so letter case never fails a name, but "docs_v2" or a
        // 33-character name does.
        if (!IsValidName(shortName))
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Ignoring rendering host connection string '{rawEntry.Name}': name '{shortName}' needs {NameRule} " +
                                                     "(it is the /ixrovik/proxy/ path and part of setting names).");
            }

            return null;
        }

        if (String.IsNullOrWhiteSpace(rawEntry.Value))
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Ignoring rendering host '{shortName}': empty connection string.");
            }

            return null;
        }

        DbConnectionStringBuilder builder;
        try
        {
            // Parses key=value; pairs by DbConnectionStringBuilder rules, where keys are looked up
            // ignoring case, so "sourcePath" and "sourcepath" are the same key; a syntax error
            // throws ArgumentException and drops the whole host.
            builder = new DbConnectionStringBuilder { ConnectionString = rawEntry.Value };
        }
        catch (ArgumentException ex)
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Ignoring rendering host '{shortName}': malformed connection string ({ex.Message}).");
            }

            return null;
        }

        if (traceLog != null)
        {
            // Unknown keys are checked only when there is a log to write to, and they never stop
            // the host from loading.
            foreach (String key in builder.Keys.Cast<String>())
            {
                if (!KnownValueKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    traceLog.Warn<RenderingHostRegistry>($"Rendering host '{shortName}': unknown key '{key}' (expected url, mode, sites, sourcePath, editorSecret, previewTicket, previewStores, previewKey, types, route, publicOrigin).");
                }
            }
        }

        String? urlValue = GetValue(builder, "url");
        // The url is required; without a valid one the whole host is dropped.
        if (!TryCreateHostUri(urlValue, out Uri? hostUri))
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Ignoring rendering host '{shortName}': 'url' must be an absolute http(s) URL, got '{urlValue ?? "(missing)"}'.");
            }

            return null;
        }

        String? modeValue = GetValue(builder, "mode");
        RenderingHostMode mode;
        // A missing or blank mode means proxy; only "proxy" and "direct", in any case, are
        // accepted, and anything else drops the host.
        if (String.IsNullOrWhiteSpace(modeValue) || String.Equals(modeValue, "proxy", StringComparison.OrdinalIgnoreCase))
        {
            mode = RenderingHostMode.Proxy;
        }
        else if (String.Equals(modeValue, "direct", StringComparison.OrdinalIgnoreCase))
        {
            mode = RenderingHostMode.Direct;
        }
        else
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Ignoring rendering host '{shortName}': mode must be 'proxy' or 'direct', got '{modeValue}'.");
            }

            return null;
        }

        // A comma list, trimmed, with blanks removed and duplicates removed ignoring case while
        // keeping the first: "a.com, A.com,,b.com" gives ["a.com", "b.com"].
        List<String> sites = (GetValue(builder, "sites") ?? String.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(site => site.Trim()).Where(site => site.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Built like sites, but duplicates are removed case-sensitively, so "Main,main" keeps
        // both.
        List<String> previewStores = (GetValue(builder, "previewstores") ?? String.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(store => store.Trim()).Where(store => store.Length > 0).Distinct(StringComparer.Ordinal).ToList();

        // A blank previewKey becomes null, which ParsePreviewTicket then treats as missing.
        String? previewKey = NullIfBlank(GetValue(builder, "previewkey"));

        return new RenderingHostEntry
        {
            Name = shortName,
            Url = hostUri!.GetLeftPart(UriPartial.Path).TrimEnd('/'),
            Mode = mode,
            Sites = sites,
            SourcePath = GetValue(builder, "sourcepath"),
            EditorSecret = NullIfBlank(GetValue(builder, "editorsecret")),
            PreviewTicket = ParsePreviewTicket(shortName, GetValue(builder, "previewticket"), previewKey, previewStores, traceLog),
            PreviewStores = previewStores,
            PreviewKey = previewKey,
            Types = (GetValue(builder, "types") ?? String.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(type => type.Trim()).Where(type => type.Length > 0).Distinct(StringComparer.Ordinal).ToList(),
            Route = ParseRoute(shortName, GetValue(builder, "route"), traceLog),
            PublicOrigin = ParsePublicOrigin(shortName, GetValue(builder, "publicorigin"), traceLog),
            Origin = rawEntry.Origin,
            ConfigurationKey = String.IsNullOrWhiteSpace(rawEntry.ConfigurationKey)
                                   ? rawEntry.Name
                                   : rawEntry.ConfigurationKey
        };
    }

    /// <summary>
    /// Normalizes the per-host public origin override, warning and dropping
    /// anything malformed.
    /// </summary>
    private static String? ParsePublicOrigin(String shortName, String? value, ITraceLog? traceLog)
    {
        // A blank value means no override; a malformed one drops only this setting, and the host
        // still loads.
        if (String.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Ixrovik.PublicSites.PublicOrigin.TryNormalize(value!.Trim(), out String origin, out String problem))
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Rendering host '{shortName}': ignoring publicOrigin '{value}' ({problem}).");
            }

            return null;
        }

        return origin;
    }

    /// <summary>
    /// Validates the host's <c>Route</c> attribute, warning and dropping a
    /// malformed template.
    /// </summary>
    private static String? ParseRoute(String shortName, String? value, ITraceLog? traceLog)
    {
        // A blank route means none; a malformed one drops only the route, and the host still
        // loads.
        if (String.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!RenderingHostRoute.IsWellFormed(value!, out String problem))
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Rendering host '{shortName}': ignoring route '{value}' ({problem}).");
            }

            return null;
        }

        // Stored trimmed, which is the same text IsWellFormed checked.
        return value.Trim();
    }

    private static String? GetShortName(String? connectionStringName)
    {
        if (String.IsNullOrWhiteSpace(connectionStringName))
        {
            return null;
        }

        String name = connectionStringName!.Trim();
        // The short name is lower-cased, so "ixrovik.host.Docs" becomes "docs" before the name
        // rule is checked.
        return !name.StartsWith(ConnectionStringNamePrefix, StringComparison.OrdinalIgnoreCase) ? null : name.Substring(ConnectionStringNamePrefix.Length).ToLowerInvariant();
    }

    private static String? GetValue(DbConnectionStringBuilder builder, String key)
    {
        // An absent key gives null; a present value is trimmed before it is returned.
        if (!builder.TryGetValue(key, out Object? value))
        {
            return null;
        }

        return value?.ToString()!.Trim();
    }

    private static String? NullIfBlank(String? value) => String.IsNullOrWhiteSpace(value) ? null : value;

    private static Boolean ParsePreviewTicket(String shortName, String? value, String? previewKey, IReadOnlyList<String> previewStores, ITraceLog? traceLog)
    {
        // Blank, "off", "false" or "0", in any case, turn the ticket off without a warning.
        if (String.IsNullOrWhiteSpace(value) || String.Equals(value, "off", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "false", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only "on", "true" or "1" turn it on; any other word is warned about and treated as off.
        if (!String.Equals(value, "on", StringComparison.OrdinalIgnoreCase) && !String.Equals(value, "true", StringComparison.OrdinalIgnoreCase) && !String.Equals(value, "1", StringComparison.OrdinalIgnoreCase))
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Rendering host '{shortName}': previewTicket must be 'on' or 'off', got '{value}'; per-person preview stays off.");
            }

            return false;
        }

        // Even when switched on, it stays off unless previewKey has at least
        // MinimumPreviewKeyLength characters and previewStores lists at least one store; a
        // 31-character key fails.
        if (previewKey == null || previewKey.Length < MinimumPreviewKeyLength)
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Rendering host '{shortName}': previewTicket=on needs a previewKey of at least {MinimumPreviewKeyLength} characters; per-person preview stays off.");
            }

            return false;
        }

        if (previewStores.Count == 0)
        {
            if (traceLog != null)
            {
                traceLog.Warn<RenderingHostRegistry>($"Rendering host '{shortName}': previewTicket=on needs previewStores; per-person preview stays off.");
            }

            return false;
        }

        return true;
    }

    private static Boolean TryCreateHostUri(String? value, out Uri? uri)
    {
        uri = null;
        if (String.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        Uri? parsed;
        if (!Uri.TryCreate(value!.Trim(), UriKind.Absolute, out parsed))
        {
            return false;
        }

        if (!String.Equals(parsed!.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && !String.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    private static void WarnOnSiteCollisions(List<RenderingHostEntry> entries, ITraceLog? traceLog)
    {
        // Maps each site, ignoring case, to the first host in list order that claimed it.
        Dictionary<String, String> claims = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        foreach (RenderingHostEntry entry in entries)
        {
            foreach (String site in entry.Sites)
            {
                if (claims.TryGetValue(site, out String? ownerName))
                {
                    if (traceLog != null)
                    {
                        traceLog.Warn<RenderingHostRegistry>($"Site '{site}' is mapped to rendering hosts '{ownerName}' and '{entry.Name}'; '{ownerName}' wins.");
                    }
                }
                else
                {
                    claims[site] = entry.Name;
                }
            }
        }
    }

    /// <summary>
    /// Hands the prefix and both environment name forms to the configuration reader and copies each
    /// result into a RawConfigEntry.
    /// </summary>
    public static IEnumerable<RawConfigEntry> ReadConfiguredEntries() => ConnectionStringConfigReader.ReadWithHostEnvironment(ConnectionStringNamePrefix, EnvironmentNames).Select(entry => new RawConfigEntry
    {
        Name = entry.Name,
        Value = entry.Value,
        Origin = entry.Origin,
        ConfigurationKey = entry.ConfigurationKey
    });

    /// <summary>
    /// One connection string before parsing; Origin tells Parse whether a repeated name is a
    /// duplicate or an override, and a blank ConfigurationKey is replaced by Name.
    /// </summary>
    public struct RawConfigEntry
    {
        public String Name;

        public String Value;

        public String Origin;

        public String ConfigurationKey;
    }
}
