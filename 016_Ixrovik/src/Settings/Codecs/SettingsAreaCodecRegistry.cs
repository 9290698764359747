/*
 * Looks up settings area codecs by unique key or by stored area, ignoring case in both. An unknown
 * area gets a fallback CustomerOnly codec, while an unknown key throws. CreateDefault builds the
 * built-in codec set, and SettingsAreaCodecs.Default holds one shared registry made from it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Settings.Codecs;

public sealed class SettingsAreaCodecRegistry
{
    private readonly IReadOnlyDictionary<string, ISettingsAreaCodec> _byKey;
    private readonly IReadOnlyDictionary<string, ISettingsAreaCodec> _byArea;

    public SettingsAreaCodecRegistry(IEnumerable<ISettingsAreaCodec> codecs)
    {
        // The input is materialized once because the area filter below enumerates it again for
        // every codec.
        List<ISettingsAreaCodec> values = (codecs ?? throw new ArgumentNullException(nameof(codecs))).ToList();

        // ToDictionary throws ArgumentException when two codecs share a key, even if they differ
        // only by case.
        _byKey = values.ToDictionary(codec => codec.Key, StringComparer.OrdinalIgnoreCase);
        // A DefaultsOnly codec is left out of the area map whenever any other codec has the same
        // area. The first remaining codec per area, in input order, wins. For example,
        // "agent-tool-schema" is dropped because "agent-tools" shares its area, while
        // "user-manual" stays because it is alone. Two DefaultsOnly codecs sharing an area both
        // drop out, leaving that area to the fallback.
        _byArea = values
            .Where(codec => codec.Kind != SettingsAreaCodecKind.DefaultsOnly ||
                            !values.Any(other => !ReferenceEquals(other, codec) &&
                                                 string.Equals(other.Area, codec.Area, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(codec => codec.Area, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    public ISettingsAreaCodec GetByKey(string key)
        => _byKey.TryGetValue(key, out ISettingsAreaCodec? codec)
            ? codec
            : throw new InvalidOperationException($"Settings area '{key}' is not registered with an area codec.");

    /// <summary>
    /// An area with no entry gets a new codec on each call, using the area as both key and area.
    /// That codec is never added to the registry, so GetByKey and All do not see it.
    /// </summary>
    public ISettingsAreaCodec GetByArea(string area)
        => _byArea.TryGetValue(area, out ISettingsAreaCodec? codec)
            ? codec
            : new SettingsAreaCodec(area, area, SettingsAreaCodecKind.CustomerOnly);

    /// <summary>
    /// Returns a fresh list of every registered codec, including DefaultsOnly codecs hidden from
    /// the area map.
    /// </summary>
    public IReadOnlyCollection<ISettingsAreaCodec> All => _byKey.Values.ToList();

    /// <summary>
    /// Key and area are equal for each codec except the three schema codecs. Those reuse the areas
    /// of agent-profiles, agent-tools and agent-skills, so they are reachable only through
    /// GetByKey.
    /// </summary>
    public static SettingsAreaCodecRegistry CreateDefault()
        => new(new ISettingsAreaCodec[]
        {
            new SettingsAreaCodec("root-settings", "root-settings", SettingsAreaCodecKind.SparseSingleton),
            new SettingsAreaCodec("search-settings", "search-settings", SettingsAreaCodecKind.SparseSingleton),
            new SettingsAreaCodec("reviews-settings", "reviews-settings", SettingsAreaCodecKind.SparseSingleton),
            new SettingsAreaCodec("translation-settings", "translation-settings", SettingsAreaCodecKind.SparseSingleton),
            new SettingsAreaCodec("mcp-access", "mcp-access", SettingsAreaCodecKind.SparseSingleton),
            new SettingsAreaCodec("mcp-static-clients", "mcp-static-clients", SettingsAreaCodecKind.CustomerOnly),
            new SettingsAreaCodec("workspaces", "workspaces", SettingsAreaCodecKind.AllOrNothing),
            new SettingsAreaCodec("home-quick-actions", "home-quick-actions", SettingsAreaCodecKind.UnionById, "Title"),
            new SettingsAreaCodec("tree-indicators", "tree-indicators", SettingsAreaCodecKind.UnionById, "Key"),
            new SettingsAreaCodec("project-templates", "project-templates", SettingsAreaCodecKind.UnionById),
            new SettingsAreaCodec("agent-skills", "agent-skills", SettingsAreaCodecKind.UnionById),
            new SettingsAreaCodec("agent-tools", "agent-tools", SettingsAreaCodecKind.UnionById),
            new SettingsAreaCodec("agent-profiles", "agent-profiles", SettingsAreaCodecKind.UnionById),
            new SettingsAreaCodec("agent-settings-folders", "agent-settings-folders", SettingsAreaCodecKind.UnionById),
            new SettingsAreaCodec("agent-cms-guidance", "agent-cms-guidance", SettingsAreaCodecKind.UnionById, "Provider"),
            new SettingsAreaCodec("ai-text-edit", "ai-text-edit", SettingsAreaCodecKind.AllOrNothing),
            new SettingsAreaCodec("ai-image-edit", "ai-image-edit", SettingsAreaCodecKind.AllOrNothing),
            new SettingsAreaCodec("ai-generators", "ai-generators", SettingsAreaCodecKind.UnionById, null, customerFirst: true),
            new SettingsAreaCodec("content-schemas", "content-schemas", SettingsAreaCodecKind.AllOrNothing),
            new SettingsAreaCodec("user-manual", "user-manual", SettingsAreaCodecKind.DefaultsOnly),
            new SettingsAreaCodec("agent-profile-schema", "agent-profiles", SettingsAreaCodecKind.DefaultsOnly),
            new SettingsAreaCodec("agent-tool-schema", "agent-tools", SettingsAreaCodecKind.DefaultsOnly),
            new SettingsAreaCodec("agent-skill-schema", "agent-skills", SettingsAreaCodecKind.DefaultsOnly),
        });
}

public static class SettingsAreaCodecs
{
    /// <summary>
    /// Built once when the type is first used and then shared by all callers.
    /// </summary>
    public static SettingsAreaCodecRegistry Default { get; } = SettingsAreaCodecRegistry.CreateDefault();
}
