/*
 * Clears cached settings on this server and relays the invalidation to the rest of the cluster.
 * Publishing normalizes the area names, applies them locally, then broadcasts a JSON payload.
 * Receiving servers decode that payload with ReadAreas and apply it the same way. A null area set
 * means everything: it is sent as {"all": true} and also rebuilds the skill catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Cluster;
using Ixrovik.Settings.ItemBacked;

namespace Ixrovik.Settings;

/// <summary>Broadcasts settings invalidation to all other servers.</summary>
public sealed class SettingsInvalidationHub
{
    public const string InvalidationMessageType = "internal:settings:invalidate";
    private readonly IServiceProvider _services;

    public SettingsInvalidationHub(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>
    /// Applies the invalidation locally, then broadcasts it to the other servers.
    /// </summary>
    public Task PublishInvalidation(IEnumerable<string>? areas)
    {
        var normalized = Normalize(areas);
        ApplyLocal(normalized);
        return ClusterInternalBroadcast.Send(
            _services.GetService(typeof(IClusterRealtimeRouter)) as IClusterRealtimeRouter,
            InvalidationMessageType,
            ToPayload(normalized),
            _services.GetService(typeof(ITraceLog)) as ITraceLog);
    }

    public void ApplyRemoteInvalidation(JToken payload)
    {
        ApplyLocal(ReadAreas(payload));
    }

    public static JObject ToPayload(IReadOnlyCollection<string>? areas)
        => areas == null
            ? new JObject { ["all"] = true }
            : new JObject { ["areas"] = new JArray(areas) };

    public static IReadOnlyCollection<string>? ReadAreas(JToken payload)
    {
        // A payload that is not an object with an 'areas' array, or that sets 'all' to true, reads
        // as null, meaning invalidate everything.
        if (payload is not JObject message ||
            message["areas"] is not JArray jsonAreas ||
            (message["all"] is JValue { Type: JTokenType.Boolean } all && (bool)all))
        {
            return null;
        }
        // Non-string entries become null and are dropped by Normalize. An array with no usable
        // names also yields null.
        return Normalize(jsonAreas.Select(area => area.Type == JTokenType.String ? area.Value<string>() : null));
    }

    private void ApplyLocal(IReadOnlyCollection<string>? areas)
    {
        // The whole settings cache is cleared whatever the areas. The finally block still
        // refreshes the skill catalog if the invalidator throws.
        try
        {
            var invalidator = _services.GetService(typeof(SettingsCacheInvalidator)) as SettingsCacheInvalidator;
            invalidator?.InvalidateAll();
        }
        finally
        {
            if (areas == null || areas.Contains("agent-skills", StringComparer.OrdinalIgnoreCase) ||
                areas.Contains("agent-settings-folders", StringComparer.OrdinalIgnoreCase))
                AgentSkillHelper.InvalidateSkillCatalog();
        }
    }

    /// <summary>
    /// Trims names, drops blanks, removes case-insensitive duplicates keeping the first, and sorts
    /// ordinally. For example, [' b', 'B', 'a'] becomes ['a', 'b']. An empty result returns null,
    /// which widens to invalidating everything.
    /// </summary>
    private static IReadOnlyCollection<string>? Normalize(IEnumerable<string>? areas)
    {
        var values = areas == null ? null : new List<string>(
            areas.Where(area => !string.IsNullOrWhiteSpace(area))
                .Select(area => area.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(area => area, StringComparer.Ordinal));
        return values != null && values.Count > 0 ? values : null;
    }
}
