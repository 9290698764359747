namespace Ixrovik.Server.RenderingHosts;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using global::Ixrovik.PublicSites;
using global::Ixrovik.UrlProviders;

// The host-form rules, shared by the create and edit pages and by writing a definition out as a
// configuration entry, so the two cannot disagree about what a positionally-valid head is; the
// rule here is only that the route parses and the key is long enough, never whether the deployment
// makes a sensible head on its own, which it does not have the authority to say.
internal static class RenderingHostSettingsRules
{
    // The first segment of every message, so a log line names its origin without any adapter
    // knowledge, matching the core catalogue's conventions.
    public const string Origin = "settings";

    // Normalises the authored settings: the name lower-cased and the root-address rule applied,
    // the URL without a trailing slash, the mode defaulted and lower-cased, the route, the source
    // path and the mount key trimmed to nothing when blank, and the multi-select values deduplicated
    // with empties and embedded separators removed the way the selections are stored. The name is
    // checked here because the page binds the whole model before it reads the name check, and the
    // definition part's constructor would reject an unnameable name with an exception rather than
    // a message. The ticket rules are checked here too, before a secret is touched: per-person
    // preview on with no stores to draw from is refused, because the proxy would present no
    // ticket and preview would silently break, and per-person preview with a key too short to
    // meet the wire signature's minimum is refused for the same reason. A secret left unknown in
    // the settings is the page's to carry or replace, and the check that applies to a replacement
    // is doing nothing beforehand.
    public static RenderingHostSettings Normalize(RenderingHostSettings settings, RenderingHostSecrets secrets)
    {
        ArgumentNullException.ThrowIfNull(settings, Origin);
        // A missing name is treated as blank and goes through the same check, so it gets the
        // readable message instead of a null failure.
        var name = (settings.Name ?? "").Trim().ToLowerInvariant();
        if (!RenderingHostRegistry.IsValidName(name))
        {
            throw new ArgumentException("The name needs a lower-case letter first, then lower-case letters, digits or single hyphens, no hyphen at the end (at most 32): it is the /ixrovik/proxy/ path.");
        }
        if (!Uri.TryCreate((settings.Url ?? "").Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            throw new ArgumentException("The URL must be an absolute http or https URL.");
        }
        // Only a missing mode defaults to proxy. A mode of just spaces trims to nothing and is
        // refused below rather than defaulted.
        var mode = (settings.Mode ?? "proxy").Trim().ToLowerInvariant();
        if (mode != "proxy" && mode != "direct")
        {
            throw new ArgumentException("The mode must be proxy or direct.");
        }
        if (!string.IsNullOrWhiteSpace(settings.Route)
            && !RenderingHostRoute.IsWellFormed(settings.Route.Trim(), out var problem))
        {
            throw new ArgumentException("The route does not parse: " + problem + ".");
        }
        if (settings.PreviewTicket)
        {
            // The key length is checked before the stores, so settings that fail both rules report
            // the key first.
            if ((secrets.PreviewKey?.Length ?? 0) < 32)
            {
                throw new ArgumentException("Per-person preview needs a preview key of at least " + 32 + " characters.");
            }
            if (List(settings.PreviewStores).Count == 0)
            {
                throw new ArgumentException("Per-person preview needs at least one preview store.");
            }
        }
        // The editor secret is the proxy's to hold against a private editing endpoint: it reaches
        // the head as a request header, so on a direct head there is nothing to hold it against
        // and it would travel in the public client code to no effect. Refusing it here keeps the
        // mode decisive about what a head the deployment means to be direct would carry, rather
        // than leaving a half-direct, half-proxied shape to be discovered by its traffic.
        if (mode == "direct" && !string.IsNullOrEmpty(secrets.EditorSecret))
        {
            throw new ArgumentException("The editor secret is sent by the rendering proxy; a direct head cannot use one.");
        }
        string? publicOrigin = null;
        // The out variable stays null when no origin is entered, which leaves the optional entry
        // out of the stored form.
        if (!string.IsNullOrWhiteSpace(settings.PublicOrigin)
            && !PublicOrigin.TryNormalize(settings.PublicOrigin.Trim(), out publicOrigin, out problem))
        {
            throw new ArgumentException("The public origin must be an absolute http or https origin (scheme, host and an optional port), without a path, query or fragment.");
        }
        return settings with
        {
            Name = name,
            Url = uri.GetLeftPart(UriPartial.Path).TrimEnd('/'),
            Mode = mode,
            Sites = List(settings.Sites),
            Types = List(settings.Types),
            Route = string.IsNullOrWhiteSpace(settings.Route) ? null : settings.Route.Trim(),
            SourcePath = string.IsNullOrWhiteSpace(settings.SourcePath) ? null : settings.SourcePath.Trim(),
            PreviewStores = List(settings.PreviewStores),
            MountKey = string.IsNullOrWhiteSpace(settings.MountKey) ? null : settings.MountKey.Trim(),
            PublicOrigin = publicOrigin,
        };
    }

    // A normalised definition as the configuration entry it adapts from, ready to be written to
    // the database or the file. The values are the configuration syntax's own: the CSV-valued
    // selections joined with a comma and optional entries left out, the same lines read back
    // through the configuration system give an identical definition.
    public static RenderingHostRegistry.RawConfigEntry ToRawEntry(StoredRenderingHost head)
    {
        var settings = head.Settings;
        // DbConnectionStringBuilder quotes any value holding a semicolon, an equals sign or a
        // quote, so a secret or route with those characters still reads back as one value. Its
        // keys are case-insensitive, so these names must stay distinct regardless of case.
        var builder = new DbConnectionStringBuilder { ["url"] = settings.Url, ["mode"] = settings.Mode };
        // Joining with a comma is safe only because List removes any value that contains one.
        if (settings.Sites.Count > 0) { builder["sites"] = string.Join(",", settings.Sites); }
        if (settings.Types.Count > 0) { builder["types"] = string.Join(",", settings.Types); }
        if (settings.Route is { } route) { builder["route"] = route; }
        if (settings.SourcePath is { } path) { builder["sourcePath"] = path; }
        // An empty secret is written the same as an absent one, so clearing the field removes the
        // key from the entry rather than storing a blank value.
        if (head.Secrets.EditorSecret is { Length: > 0 } secret) { builder["editorSecret"] = secret; }
        // Only "on" is written. Absence reads back as off, so the off state needs no line of its
        // own.
        if (settings.PreviewTicket) { builder["previewTicket"] = "on"; }
        if (settings.PreviewStores.Count > 0) { builder["previewStores"] = string.Join(",", settings.PreviewStores); }
        if (head.Secrets.PreviewKey is { Length: > 0 } key) { builder["previewKey"] = key; }
        if (settings.PublicOrigin is { } publicOrigin) { builder["publicOrigin"] = publicOrigin; }
        return new RenderingHostRegistry.RawConfigEntry
        {
            Name = "ixrovik.host." + settings.Name,
            Value = builder.ConnectionString,
            Origin = Origin,
            ConfigurationKey = "Settings › Rendering Hosts › " + settings.Name,
        };
    }

    // Trimmed, empties removed, duplicates dropped by ordinal comparison, which for these
    // exact-match registry tokens is the comparison they are actually used with. Values the CSV
    // storage form cannot carry are removed as well, so a stored selection always survives a
    // round trip through the file form unchanged.
    private static IReadOnlyList<string> List(IReadOnlyList<string>? values)
        => (values ?? Array.Empty<string>())
            .Select(value => value?.Trim() ?? "")
            .Where(value => value.Length > 0 && !value.Contains(','))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
}
