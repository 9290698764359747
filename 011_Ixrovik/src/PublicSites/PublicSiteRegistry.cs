/*
 * Reads public-site declarations from a configuration source, turns each into a PublicSiteEntry
 * with warnings, and caches the parsed list for a fixed time. GetEntries holds a lock, reuses the
 * snapshot while it is younger than the TTL, and otherwise calls the source delegate and Parse.
 * Parse keeps only names with the prefix, reduces duplicates to one entry, reads the
 * connection-string keys, checks name, origin and root, and logs every warning. A failing source
 * becomes a single unusable entry, which is cached like any other result.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Ixrovik.UrlProviders;

namespace Ixrovik.PublicSites
{
    // The named connection strings a site declares:
    //
    //   <connectionStrings>
    //     <add name="ixrovik.publicsite.website"
    //          connectionString="origin=https://www.example.com;root=/Store/Content/Website;site=website;languages=nl-NL|en-GB" />
    //   </connectionStrings>
    //
    // Read from configuration together with host environment overrides
    // (ixrovik_publicsite_<name> / ixrovik.publicsite.<name>). A root outside
    // the content tree is reported and left unused.
    public class PublicSiteRegistry : IPublicSiteRegistry
    {
        /// <summary>
        /// Matched case-insensitively and cut off to form the entry name, so
        /// "ixrovik.publicsite.Website" gives the name "website".
        /// </summary>
        public const string ConnectionStringNamePrefix = "ixrovik.publicsite.";

        readonly ITraceLog _traceLog;
        /// <summary>
        /// Called at most once per TTL window, from inside the lock; the parameterless constructor
        /// reads configuration with host environment overrides and a 30-second TTL.
        /// </summary>
        readonly Func<IEnumerable<ConnectionStringConfigEntry>> _source;
        readonly TimeSpan _cacheTtl;
        readonly object _sync = new object();
        /// <summary>
        /// The snapshot and its timestamp are read and written only under _sync, so concurrent
        /// callers never see a half-built list.
        /// </summary>
        IReadOnlyList<PublicSiteEntry> _snapshot;
        DateTime _snapshotAtUtc;

        public PublicSiteRegistry(ITraceLog traceLog)
            : this(traceLog, () => ConnectionStringConfigReader.ReadWithHostEnvironment(ConnectionStringNamePrefix, EnvironmentNames), TimeSpan.FromSeconds(30))
        {
        }

        public PublicSiteRegistry(ITraceLog traceLog, Func<IEnumerable<ConnectionStringConfigEntry>> source, TimeSpan cacheTtl)
        {
            _traceLog = traceLog;
            _source = source;
            _cacheTtl = cacheTtl;
        }

        public IReadOnlyList<PublicSiteEntry> GetEntries()
        {
            lock (_sync)
            {
                // With a 30-second TTL, a call 20 seconds after the last read returns the same
                // list; a call 30 or more seconds after it rebuilds.
                if (_snapshot != null && DateTime.UtcNow - _snapshotAtUtc < _cacheTtl)
                {
                    return _snapshot;
                }

                try
                {
                    // A null sequence from the source is treated as no declarations rather than as
                    // a failure.
                    _snapshot = Parse(_source() ?? Enumerable.Empty<ConnectionStringConfigEntry>(), _traceLog);
                }
                catch (Exception ex)
                {
                    var message = "Failed to read public-site-connection-string configuration: " + ex.Message;
                    _traceLog?.Warn<PublicSiteRegistry>(message);
                    // Callers get a nameless entry that carries the reason instead of an empty
                    // list, and the timestamp set below keeps the source from being retried until
                    // the TTL expires.
                    _snapshot = new[] { new PublicSiteEntry { IsUsable = false, Warnings = new List<string> { message } } };
                }

                _snapshotAtUtc = DateTime.UtcNow;
                return _snapshot;
            }
        }

        // Pure parse step — separated from configuration access so it is
        // directly testable. Case-insensitive duplicate names keep one entry,
        // a host environment override before a file entry.
        public static List<PublicSiteEntry> Parse(IEnumerable<ConnectionStringConfigEntry> rawEntries, ITraceLog traceLog)
        {
            // Grouping trims names before comparing them. The sort is stable, so within a group
            // that has no environment entry the first entry in source order is kept.
            var entries = rawEntries
                .Where(e => e.Name?.StartsWith(ConnectionStringNamePrefix, StringComparison.OrdinalIgnoreCase) == true)
                .GroupBy(e => e.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                // Host environment overrides win over file entries.
                .Select(g => g.OrderByDescending(e => string.Equals(e.Origin, "environment", StringComparison.OrdinalIgnoreCase)).First());

            var result = new List<PublicSiteEntry>();
            foreach (var raw in entries)
            {
                var entry = new PublicSiteEntry
                {
                    Name = raw.Name.Substring(ConnectionStringNamePrefix.Length).ToLowerInvariant()
                };
                // Falls back to the raw name; every warning for this entry starts with this key,
                // so the message points at the setting to change.
                var configurationKey = raw.ConfigurationKey ?? raw.Name;

                if (!RenderingHostRegistry.IsValidName(entry.Name))
                {
                    entry.Warnings.Add(configurationKey + ": the name needs a lower-case letter first, then lower-case letters, digits or single hyphens, no hyphen at the end (at most 32).");
                }

                try
                {
                    // Parses semicolon-separated key=value pairs with case-insensitive keys and
                    // throws ArgumentException on malformed text, which the catch below turns into
                    // an unusable entry.
                    var builder = new DbConnectionStringBuilder { ConnectionString = raw.Value ?? "" };
                    string Get(string key)
                    {
                        return builder.TryGetValue(key, out var value) && value != null ? value.ToString().Trim() : null;
                    }

                    // Trailing slashes are dropped so later prefix checks compare like with like:
                    // "/Store/Content/Website/" becomes "/Store/Content/Website".
                    entry.RootPath = Get("root")?.TrimEnd('/');
                    entry.Store = string.IsNullOrWhiteSpace(Get("store")) ? null : Get("store");
                    entry.SiteName = Get("site");
                    // Only a non-blank value restricts languages; "nl-NL|en-GB" yields two
                    // languages, while a missing or blank value means no restriction.
                    entry.HasLanguageRestriction = !string.IsNullOrWhiteSpace(Get("languages"));
                    entry.Languages = PublicSiteCandidate.SplitLanguages(Get("languages"));
                    var rawOrigin = Get("origin");
                    if (PublicOrigin.TryNormalize(rawOrigin, out var normalized, out var originProblem))
                    {
                        entry.Origin = normalized;
                    }
                    else
                    {
                        entry.Warnings.Add(configurationKey + ": " + originProblem);
                    }

                    if (string.IsNullOrEmpty(entry.RootPath) && string.IsNullOrEmpty(entry.SiteName))
                    {
                        entry.Warnings.Add(configurationKey + ": a root content path or site name is required.");
                    }
                    // Containment is checked against the tree of the entry's own store. The
                    // message names that tree root when one is known, and otherwise asks for
                    // store=.
                    if (!string.IsNullOrEmpty(entry.RootPath) && !PublicSiteMatcher.IsInContentTree(PublicSiteStores.TreeStoreOf(entry), entry.RootPath))
                    {
                        var treeRoot = PublicSiteMatcher.ContentTreeRootOf(PublicSiteStores.TreeStoreOf(entry));
                        entry.Warnings.Add(treeRoot != null
                            ? configurationKey + ": root must be under " + treeRoot + "."
                            : configurationKey + ": root must name its content store (store=) on a host without the classic content tree.");
                    }

                    // Usability is fixed here, so the root-and-site and unknown-key warnings added
                    // afterwards are advisory and leave the entry usable.
                    entry.IsUsable = entry.Warnings.Count == 0;
                    if (!string.IsNullOrEmpty(entry.RootPath) && !string.IsNullOrEmpty(entry.SiteName))
                    {
                        // Clearing the site name means the entry is matched by its root alone from
                        // here on.
                        entry.SiteName = null;
                        entry.Warnings.Add(configurationKey + ": both root and site were supplied; root takes precedence.");
                    }

                    foreach (string key in builder.Keys)
                    {
                        // Key names are compared case-insensitively, so "Origin" is not reported
                        // as unknown.
                        if (!new[] { "origin", "root", "site", "languages", "store" }.Contains(key, StringComparer.OrdinalIgnoreCase))
                        {
                            entry.Warnings.Add(configurationKey + ": unknown key '" + key + "'.");
                        }
                    }
                }
                catch (ArgumentException)
                {
                    entry.IsUsable = false;
                    entry.Warnings.Add(configurationKey + ": malformed connection string.");
                }

                // Warnings are logged each time Parse runs, which through GetEntries is once per
                // cache refresh.
                foreach (var warning in entry.Warnings)
                {
                    traceLog?.Warn<PublicSiteRegistry>(warning);
                }

                result.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// Both spellings are passed to the reader, the underscore form and the dotted form.
        /// </summary>
        static readonly string[] EnvironmentNames = { "ixrovik_publicsite_", "ixrovik.publicsite." };
    }
}
