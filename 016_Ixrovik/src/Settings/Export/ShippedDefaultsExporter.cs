/*
 * Builds shipped-default settings files from the embedded defaults of allowlisted areas, and can
 * also check, rehash, prune and retire them. Each public operation first resolves a key to an
 * embedded resource with GetShippableResource, picks a codec with GetCodec, and reads or writes
 * through SettingsDefaultsEnvelope. The document store is optional. Export falls back to the
 * embedded bytes when there is no store, Prune refuses to run without one, and Retire only touches
 * it when it is configured. The retired set is immutable, so Retire hands back a new set and
 * leaves the exporter's own set unchanged.
 */
using Ixrovik.Settings.Codecs;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings.Export;

public sealed class ShippedDefaultsExporter
{
    /// <summary>
    /// Matched against a resource's Area, not its Key, and compared case-insensitively. A resource
    /// whose key is not listed still ships if its area is listed.
    /// </summary>
    private static readonly HashSet<string> ShippableKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "root-settings", "search-settings", "reviews-settings", "translation-settings", "mcp-access", "workspaces",
        "home-quick-actions", "tree-indicators", "project-templates", "agent-skills", "agent-tools", "agent-profiles", "agent-settings-folders",
        "ai-text-edit", "ai-image-edit", "ai-generators", "content-schemas", "user-manual",
        "agent-profile-schema", "agent-tool-schema", "agent-skill-schema", "agent-cms-guidance",
    };

    /// <summary>
    /// Matched against the codec key. Export attaches a review warning to artifacts for these
    /// areas, while the hashed path of Rehash always passes false.
    /// </summary>
    private static readonly HashSet<string> InstanceSpecificValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "root-settings",
        "search-settings",
        "reviews-settings",
        "translation-settings",
        "mcp-access",
    };

    private readonly SettingsDefaultsProvider _defaults;
    private readonly ISettingsDocumentStore _store;
    private readonly SettingsAreaCodecRegistry _codecs;
    private readonly RetiredSettingsDefaults _retired;

    public ShippedDefaultsExporter(
        SettingsDefaultsProvider defaults,
        ISettingsDocumentStore? store = null,
        SettingsAreaCodecRegistry? codecs = null,
        RetiredSettingsDefaults? retired = null)
    {
        _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
        // Every use below guards for null, either with ?. or with an explicit check, so a
        // store-less exporter can still export, verify and rehash.
        _store = store!;
        _codecs = codecs ?? SettingsAreaCodecs.Default;
        _retired = retired ?? RetiredSettingsDefaults.LoadEmbedded();
    }

    /// <summary>
    /// Builds a fresh ordinal-sorted list on each call, so callers get a stable order that does not
    /// depend on the set's internal order.
    /// </summary>
    public static IReadOnlyCollection<string> AllowlistedAreas
        => ShippableKeys.OrderBy(static value => value, StringComparer.Ordinal).ToList();

    public SettingsExportArtifact Export(string key)
    {
        var resource = GetShippableResource(key);
        var codec = GetCodec(resource);
        var storedDocuments = _store?.GetArea(codec.Area) ?? Array.Empty<SettingsDocument>();
        // The hashed flag comes from the area and is reused when parsing every sibling resource of
        // the same area below.
        var hashed = SettingsDefaultsEnvelope.IsHashed(resource.Area);
        var defaultEnvelope = SettingsDefaultsEnvelope.Parse(resource, hashed);
        // With no stored rows, or for a defaults-only codec, the embedded bytes are returned as
        // they are, without being re-emitted.
        if (storedDocuments.Count == 0 || codec.Kind == SettingsAreaCodecKind.DefaultsOnly)
        {
            return Artifact(resource, resource.Utf8Bytes, InstanceSpecificValues.Contains(codec.Key));
        }

        // Uses the key order from GetAreaResources, with the primary resource first. ToDictionary
        // throws if two resources share a key that differs only in case.
        var defaultByResource = GetAreaResources(resource.Area)
            .ToDictionary(
                candidate => candidate.Key,
                candidate => (IReadOnlyList<SettingsDocument>)SettingsDefaultsEnvelope.Parse(candidate, hashed).Documents,
                StringComparer.OrdinalIgnoreCase);
        var defaultDocuments = defaultByResource
            .Values
            .SelectMany(documents => documents)
            .ToList();

        // Maps each non-empty document id to the resource that defines it. Single throws if an id
        // occurs more than once in the area, even twice within one resource.
        var defaultById = defaultByResource
            .SelectMany(pair => pair.Value.Select(document => new { document.Id, ResourceKey = pair.Key }))
            .Where(entry => entry.Id != Guid.Empty)
            .GroupBy(entry => entry.Id)
            .ToDictionary(group => group.Key, group => group.Single().ResourceKey);

        // True when the codec chosen for this resource carries the resource's own key. That
        // happens when the resource has a dedicated codec, or when its key equals the area codec's
        // key.
        var isPrimary = string.Equals(resource.Key, codec.Key, StringComparison.OrdinalIgnoreCase);
        // Ids owned by a default resource stay only in that resource's export. Ids that exist only
        // in the store go to the primary resource, and empty ids are kept everywhere. For example,
        // an id defined in a secondary resource appears only in that secondary export, while a
        // newly stored id appears only in the primary. Retired ids are dropped last.
        var effectiveDocuments = codec
            .Effective(defaultDocuments, storedDocuments)
            .Where(document =>
                document.Id == Guid.Empty
                || (defaultById.TryGetValue(document.Id, out var ownerKey)
                    ? string.Equals(ownerKey, resource.Key, StringComparison.OrdinalIgnoreCase)
                    : isPrimary))
            .Where(document => !_retired.Contains(codec.Area, document.Id))
            .ToList();
        // The parsed envelope of this resource writes the merged documents, so each export keeps
        // its own resource's envelope.
        var bytes = defaultEnvelope.Write(effectiveDocuments, resource.Area, hashed);
        return Artifact(resource, bytes, InstanceSpecificValues.Contains(codec.Key));
    }

    /// <summary>
    /// Keys may name areas as well as resource keys, so one area key expands to every resource in
    /// that area.
    /// </summary>
    public IReadOnlyList<SettingsExportArtifact> Export(IEnumerable<string>? keys = null)
        => ResolveResources(keys).Select(resource => Export(resource.Key)).ToList();

    /// <summary>
    /// The embedded bytes count as canonical only if re-emitting them gives identical bytes. A
    /// diagnostic is built only on a mismatch.
    /// </summary>
    public SettingsVerifyResult Verify(string key)
    {
        var resource = GetShippableResource(key);
        var actual = SettingsDefaultsEnvelope.Reemit(resource.Utf8Bytes);
        var matches = resource.Utf8Bytes.AsSpan().SequenceEqual(actual);
        return new SettingsVerifyResult
        {
            Key = key,
            Matches = matches,
            Diagnostic = matches ? null : DescribeDifference(resource, actual),
        };
    }

    public IReadOnlyList<SettingsVerifyResult> Verify(IEnumerable<string>? keys = null)
        => ResolveResources(keys).Select(resource => Verify(resource.Key)).ToList();

    /// <summary>
    /// Non-hashed and defaults-only areas are only re-emitted. Hashed areas are parsed and written
    /// back in hashed form with the same documents.
    /// </summary>
    public SettingsExportArtifact Rehash(string key)
    {
        var resource = GetShippableResource(key);
        var codec = GetCodec(resource);
        if (!SettingsDefaultsEnvelope.IsHashed(resource.Area) || codec.Kind == SettingsAreaCodecKind.DefaultsOnly)
        {
            return Artifact(resource, SettingsDefaultsEnvelope.Reemit(resource.Utf8Bytes), InstanceSpecificValues.Contains(codec.Key));
        }

        var envelope = SettingsDefaultsEnvelope.Parse(resource, true);
        return Artifact(resource, envelope.Write(envelope.Documents, resource.Area, true), instanceSpecific: false);
    }

    /// <summary>
    /// Changes are applied key by key, so a later key that fails GetShippableResource throws after
    /// earlier keys' changes have been stored. A write rejected by the revision check is recorded
    /// under Conflicts instead of throwing.
    /// </summary>
    public SettingsPruneResult Prune(IEnumerable<string> keys)
    {
        if (_store == null || !_store.IsConfigured)
        {
            throw new SettingsExportException("settings-store-not-configured", "Prune requires a configured settings document store.");
        }

        var result = new SettingsPruneResult();
        foreach (var key in keys ?? throw new ArgumentNullException(nameof(keys)))
        {
            var resource = GetShippableResource(key);
            var codec = GetCodec(resource);
            // Each sibling resource is parsed with the hashed flag of its own area, and the
            // results are pooled as the baseline for PruneAgainst.
            var defaultDocuments = GetAreaResources(resource.Area)
                .SelectMany(candidate => SettingsDefaultsEnvelope.Parse(candidate, SettingsDefaultsEnvelope.IsHashed(candidate.Area)).Documents)
                .ToList();
            var storedDocuments = _store.GetArea(codec.Area);
            foreach (var action in codec.PruneAgainst(defaultDocuments, storedDocuments))
            {
                var mutated = action.Kind == SettingsPruneActionKind.Delete
                    ? _store.TryDeleteWithRevision(action.Area, action.Id, action.ExpectedRevision)
                    : _store.TryUpdateWithRevision(action.Area, action.Id, action.Json, action.ExpectedRevision);
                (mutated ? result.Applied : result.Conflicts).Add(action);
            }
        }

        return result;
    }

    /// <summary>
    /// Sparse-singleton and defaults-only areas are rejected. If a stored override exists, it is
    /// deleted only when resetOverride is set and its revision still matches. Otherwise the call
    /// throws before the id is added to the retired set.
    /// </summary>
    public RetiredSettingsDefaults Retire(string key, Guid id, bool resetOverride)
    {
        var codec = GetCodec(GetShippableResource(key));
        if (codec.Kind == SettingsAreaCodecKind.SparseSingleton || codec.Kind == SettingsAreaCodecKind.DefaultsOnly)
        {
            throw new SettingsExportException("settings-retire-area-not-supported", $"Area '{key}' does not contain retireable collection documents.");
        }

        if (_store != null && _store.IsConfigured)
        {
            var stored = _store.Get(codec.Area, id);
            if (stored != null)
            {
                if (!resetOverride)
                {
                    throw new SettingsExportException(
                        "settings-retire-has-override",
                        $"Stored row '{codec.Area}/{id:D}' exists; pass --reset-override to remove it revision-safely.");
                }

                if (!_store.TryDeleteWithRevision(codec.Area, id, stored.Revision))
                {
                    throw new SettingsExportException("settings-retire-revision-conflict", $"Stored row '{codec.Area}/{id:D}' changed during retire.");
                }
            }
        }

        // _retired is not modified. Only the returned set contains the new entry, and serialising
        // it is left to the caller.
        return _retired.With(codec.Area, id);
    }

    private static SettingsExportArtifact Artifact(SettingsDefaultsResource resource, byte[] bytes, bool instanceSpecific)
        => new()
        {
            Key = resource.Key,
            Area = resource.Area,
            AssemblyName = resource.AssemblyName,
            ResourceName = resource.ResourceName,
            Utf8Bytes = bytes,
            Warning = instanceSpecific
                ? "This values document can contain instance-specific properties; review before committing it as a shipped default."
                : null,
        };

    /// <summary>
    /// Reports the first differing byte and about 60 bytes of context around it from each side. For
    /// example, a difference at byte 50 shows bytes 20 to 79. If one array is a prefix of the
    /// other, the index equals the shorter length. The context is decoded from a raw byte offset,
    /// so a multi-byte character may be cut at either end.
    /// </summary>
    private static string DescribeDifference(SettingsDefaultsResource resource, byte[] actual)
    {
        var expected = resource.Utf8Bytes;
        var shared = Math.Min(expected.Length, actual.Length);
        var firstDifference = 0;
        while (firstDifference < shared && expected[firstDifference] == actual[firstDifference]) firstDifference++;
        var expectedContext = System.Text.Encoding.UTF8.GetString(expected, Math.Max(0, firstDifference - 30), Math.Min(expected.Length - Math.Max(0, firstDifference - 30), 60));
        var actualContext = System.Text.Encoding.UTF8.GetString(actual, Math.Max(0, firstDifference - 30), Math.Min(actual.Length - Math.Max(0, firstDifference - 30), 60));
        return $"Embedded defaults '{resource.ResourceName}' are not in deterministic exporter form at byte {firstDifference} " +
               $"(expected {expected.Length} bytes, got {actual.Length}). Expected context: {expectedContext}; actual context: {actualContext}";
    }

    private SettingsDefaultsResource GetShippableResource(string key)
    {
        // Looks up by Key but checks the allowlist by Area. A blank key, an unknown key and a
        // non-allowlisted area all give the same exception code.
        var resource = string.IsNullOrWhiteSpace(key)
            ? null
            : _defaults.GetResources().FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));
        if (resource == null || !ShippableKeys.Contains(resource.Area))
        {
            throw new SettingsExportException("settings-export-area-not-shippable", $"Settings area '{key}' is not in the shipped-defaults allowlist.");
        }

        return resource;
    }

    /// <summary>
    /// A codec registered under the resource's own key takes precedence. Otherwise the codec for
    /// the whole area is used.
    /// </summary>
    private ISettingsAreaCodec GetCodec(SettingsDefaultsResource resource)
        => _codecs.All.Any(codec => string.Equals(codec.Key, resource.Key, StringComparison.OrdinalIgnoreCase))
            ? _codecs.GetByKey(resource.Key)
            : _codecs.GetByKey(resource.Area);

    /// <summary>
    /// The resource whose key equals the area comes first, then ordering is by assembly and key.
    /// This fixes the order of the default documents handed to the codec.
    /// </summary>
    private IReadOnlyList<SettingsDefaultsResource> GetAreaResources(string area)
        => _defaults.GetResources()
            .Where(resource => string.Equals(resource.Area, area, StringComparison.OrdinalIgnoreCase) && ShippableKeys.Contains(resource.Area))
            .OrderBy(resource => string.Equals(resource.Key, area, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(resource => resource.AssemblyName, StringComparer.Ordinal)
            .ThenBy(resource => resource.Key, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Without keys, every allowlisted resource is returned. With keys, each key may match a
    /// resource Key or an Area.
    /// </summary>
    private IReadOnlyList<SettingsDefaultsResource> ResolveResources(IEnumerable<string>? keys)
    {
        var allowlisted = _defaults.GetResources().Where(resource => ShippableKeys.Contains(resource.Area)).ToList();
        if (keys == null)
        {
            return allowlisted.OrderBy(resource => resource.AssemblyName, StringComparer.Ordinal).ThenBy(resource => resource.Key, StringComparer.Ordinal).ToList();
        }

        var requested = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        var resources = allowlisted.Where(resource => requested.Contains(resource.Key) || requested.Contains(resource.Area)).ToList();
        var unresolved = requested
            .Where(key => !resources.Any(resource => string.Equals(resource.Key, key, StringComparison.OrdinalIgnoreCase) || string.Equals(resource.Area, key, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Validation happens before any work is done. If several keys are unresolved, only one of
        // them is named.
        if (unresolved.Count > 0) throw new SettingsExportException("settings-export-area-not-shippable", $"Settings area '{unresolved[0]}' is not in the shipped-defaults allowlist.");
        return resources.OrderBy(resource => resource.AssemblyName, StringComparer.Ordinal).ThenBy(resource => resource.Key, StringComparer.Ordinal).ToList();
    }
}

/// <summary>
/// An immutable, case-insensitive set of "area/id" strings naming default documents that exports
/// must leave out.
/// </summary>
public sealed class RetiredSettingsDefaults
{
    public static RetiredSettingsDefaults Empty { get; } = new(Array.Empty<string>());

    private readonly HashSet<string> _entries;

    private RetiredSettingsDefaults(IEnumerable<string> entries)
        => _entries = new HashSet<string>(entries ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the first manifest resource in the settings defaults assembly whose name ends with the
    /// retired-list suffix. A missing resource or a missing "items" property gives an empty set,
    /// and null or blank entries are dropped.
    /// </summary>
    public static RetiredSettingsDefaults LoadEmbedded()
    {
        var assembly = typeof(SettingsDefaultsProvider).Assembly;
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(".Settings.Defaults.retired.json", StringComparison.OrdinalIgnoreCase));
        if (resource == null) return Empty;
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        var entries = document.RootElement.TryGetProperty("items", out var items)
            ? items.EnumerateArray().Select(item => item.GetString() ?? string.Empty)
            : null;
        return new RetiredSettingsDefaults((entries ?? Enumerable.Empty<string>()).Where(entry => !string.IsNullOrWhiteSpace(entry)));
    }

    public bool Contains(string area, Guid id) => _entries.Contains(Key(area, id));

    /// <summary>
    /// Returns a new set, and adding an id that is already retired collapses into the existing
    /// entry.
    /// </summary>
    public RetiredSettingsDefaults With(string area, Guid id) => new(_entries.Concat([Key(area, id)]));

    public byte[] ToUtf8Bytes()
    {
        using var stream = new MemoryStream();
        // The writer is disposed in this inner block so its output is flushed before the trailing
        // newline is appended.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WritePropertyName("items");
            writer.WriteStartArray();
            // Ordinal ordering makes the file content independent of hash set order, so the same
            // entries always serialise to the same bytes.
            foreach (var entry in _entries.OrderBy(value => value, StringComparer.Ordinal)) writer.WriteStringValue(entry);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        stream.WriteByte((byte)'\n');
        return SettingsDefaultsResource.NormalizeLineEndings(stream.ToArray());
    }

    /// <summary>
    /// The "D" format writes the id in lowercase hyphenated form. Lookups are case-insensitive, so
    /// entries in the file written in uppercase still match.
    /// </summary>
    private static string Key(string area, Guid id) => area + "/" + id.ToString("D");
}
