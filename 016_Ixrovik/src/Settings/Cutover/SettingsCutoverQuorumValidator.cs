/*
 * Checks that every non-decommissioned node in the cutover state's expected list is registered and
 * reports capabilities that fit the requested quorum kind. Routes are matched to expected nodes by
 * instance id, ignoring case, and each route's CapabilitiesJson is read for its epoch, backend,
 * floor and two flags. Each failure adds a code ending in the node id, and an empty returned list
 * means the quorum holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Ixrovik.Settings.Cutover
{
    public static class SettingsCutoverQuorumValidator
    {
        public static IReadOnlyList<string> Validate(SettingsBackendCutoverState state, IReadOnlyList<Cluster.ClusterInstanceRoute>? registered, SettingsCutoverQuorumKind kind)
        {
            var errors = new List<string>();
            var expected = state.ExpectedNodes.Where(value => !value.Decommissioned).ToList();
            // With no active expected nodes, this single code is returned rather than an empty
            // list that would pass.
            if (expected.Count == 0) return new[] { "settings-cutover-no-expected-nodes" };
            // A null registry counts as empty, and when several routes share an id only the first
            // is checked.
            var actual = (registered ?? Array.Empty<Cluster.ClusterInstanceRoute>())
                .GroupBy(value => value.InstanceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(value => value.Key, value => value.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var node in expected)
            {
                if (!actual.TryGetValue(node.InstanceId, out var route))
                {
                    errors.Add("settings-cutover-node-missing:" + node.InstanceId);
                    continue;
                }
                try
                {
                    using var document = JsonDocument.Parse(route.CapabilitiesJson ?? string.Empty);
                    var root = document.RootElement;
                    // Missing properties default to epoch -1, null strings and false flags. A
                    // property of the wrong JSON kind throws, and like an empty or unparsable
                    // document it yields only the capabilities code below, because every read
                    // happens before any check adds an error.
                    var epoch = root.TryGetProperty("epoch", out var epochValue) ? epochValue.GetInt64() : -1;
                    var backend = root.TryGetProperty("backend", out var backendValue) ? backendValue.GetString() : null;
                    var floor = root.TryGetProperty("floor", out var floorValue) ? floorValue.GetString() : null;
                    var fenced = root.TryGetProperty("fenced", out var fencedValue) && fencedValue.GetBoolean();
                    var guardArmed = root.TryGetProperty("guardArmed", out var guardValue) && guardValue.GetBoolean();
                    // The epoch check runs for every kind, so a node still reporting 6 after the
                    // state moved to epoch 7 fails here.
                    if (epoch != state.Epoch) errors.Add("settings-cutover-node-epoch:" + node.InstanceId);
                    if (kind == SettingsCutoverQuorumKind.Guarded && !guardArmed) errors.Add("settings-cutover-node-guard:" + node.InstanceId);
                    if (kind == SettingsCutoverQuorumKind.SqlCompletion && (!string.Equals(backend, "sql", StringComparison.OrdinalIgnoreCase) || !fenced || !string.Equals(floor, "sql", StringComparison.OrdinalIgnoreCase))) errors.Add("settings-cutover-node-sql-quorum:" + node.InstanceId);
                    if (kind == SettingsCutoverQuorumKind.RollbackStart && !string.Equals(floor, "items", StringComparison.OrdinalIgnoreCase)) errors.Add("settings-cutover-node-items-floor:" + node.InstanceId);
                    if (kind == SettingsCutoverQuorumKind.ItemsCompletion && !string.Equals(backend, "items", StringComparison.OrdinalIgnoreCase)) errors.Add("settings-cutover-node-items-quorum:" + node.InstanceId);
                }
                catch
                {
                    errors.Add("settings-cutover-node-capabilities:" + node.InstanceId);
                }
            }
            return errors;
        }
    }
}
