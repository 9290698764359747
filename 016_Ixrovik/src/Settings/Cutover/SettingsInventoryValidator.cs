/*
 * Compares a declared writer inventory with the registered cluster instances and checks each
 * expected node's reported settings capabilities, collecting error codes in a
 * SettingsInventoryValidationResult. Instance ids are matched case-insensitively throughout. A
 * checksum of the normalized inventory is set on the result whether or not errors were found, so a
 * caller can store it once validation passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

#nullable enable

namespace Ixrovik.Settings.Cutover
{
    public static class SettingsInventoryValidator
    {
        public static SettingsInventoryValidationResult Validate(SettingsWriterInventory inventory, IReadOnlyList<Cluster.ClusterInstanceRoute>? registered, string? defaultsChecksum, SettingsBackendFloor floor)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));
            registered ??= Array.Empty<Cluster.ClusterInstanceRoute>();
            var result = new SettingsInventoryValidationResult();
            // Blank ids are left out of grouping, so they raise neither duplicate nor
            // expected-node errors.
            var duplicateGroups = inventory.Nodes
                .Where(value => !string.IsNullOrWhiteSpace(value.InstanceId))
                .GroupBy(value => value.InstanceId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var duplicate in duplicateGroups.Where(group => group.Count() > 1)) result.Errors.Add("inventory-duplicate:" + duplicate.Key);
            // A retired node needs an operator note, and each one with a blank note adds its own
            // error.
            foreach (var retired in inventory.Nodes.Where(value => value.Decommissioned && string.IsNullOrWhiteSpace(value.OperatorNote))) result.Errors.Add("inventory-decommission-note-required:" + retired.InstanceId);
            // Only the first entry of each id is used, so if that entry is decommissioned the id
            // is not expected, even when a later duplicate is active.
            var expected = duplicateGroups
                .Select(group => group.First())
                .Where(value => !value.Decommissioned)
                .ToDictionary(value => value.InstanceId, StringComparer.OrdinalIgnoreCase);
            var decommissioned = new HashSet<string>(inventory.Nodes.Where(value => value.Decommissioned).Select(value => value.InstanceId), StringComparer.OrdinalIgnoreCase);
            var actual = registered
                .Where(value => !string.IsNullOrWhiteSpace(value.InstanceId))
                .GroupBy(value => value.InstanceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // A registered node is allowed only if the inventory expects it or lists it as
            // decommissioned, and a decommissioned node's route gets no capability checks.
            foreach (var id in actual.Keys.Where(id => !expected.ContainsKey(id) && !decommissioned.Contains(id))) result.Errors.Add("registered-node-not-in-inventory:" + id);
            foreach (var id in expected.Keys.Where(id => !actual.ContainsKey(id))) result.Errors.Add("inventory-node-never-registered:" + id);
            // Capabilities are checked only for nodes that appear on both sides.
            foreach (var pair in actual.Where(pair => expected.ContainsKey(pair.Key)))
            {
                var routeDocument = pair.Value.CapabilitiesJson;
                if (string.IsNullOrWhiteSpace(routeDocument))
                {
                    result.Errors.Add("node-missing-settings-capabilities:" + pair.Key);
                    continue;
                }
                try
                {
                    using var document = JsonDocument.Parse(routeDocument!);
                    var root = document.RootElement;
                    // Each property is checked on its own, so one node can add up to four codes. A
                    // property of the wrong JSON kind throws, and the node is then reported as
                    // malformed without the checks after it.
                    if (!root.TryGetProperty("fenceProtocol", out var fenceProtocol) || fenceProtocol.GetInt32() != 1) result.Errors.Add("node-fence-protocol:" + pair.Key);
                    if (!root.TryGetProperty("cutoverReady", out var cutoverReady) || cutoverReady.GetString() != "A5") result.Errors.Add("node-not-cutover-ready:" + pair.Key);
                    if (!root.TryGetProperty("defaultsChecksum", out var checksum) || !string.Equals(checksum.GetString(), defaultsChecksum, StringComparison.OrdinalIgnoreCase)) result.Errors.Add("node-defaults-checksum:" + pair.Key);
                    // The reported floor must equal the enum member's name, ignoring case.
                    if (!root.TryGetProperty("floor", out var reportedFloor) || !string.Equals(reportedFloor.GetString(), floor.ToString(), StringComparison.OrdinalIgnoreCase)) result.Errors.Add("node-backend-floor:" + pair.Key);
                }
                catch (Exception exception) when (exception is JsonException || exception is InvalidOperationException || exception is FormatException)
                {
                    result.Errors.Add("node-malformed-settings-capabilities:" + pair.Key);
                }
            }
            // Sorting by id gives the same checksum for any ordering of the same nodes.
            var normalized = new SettingsWriterInventory
            {
                Nodes = inventory.Nodes.OrderBy(value => value.InstanceId, StringComparer.OrdinalIgnoreCase).Select(value => new SettingsBackendExpectedNode
                {
                    InstanceId = value.InstanceId,
                    OperatorNote = value.OperatorNote,
                    Decommissioned = value.Decommissioned
                }).ToList()
            };
            result.InventoryChecksum = IxrovikCanonicalJson.ComputeHash(normalized);
            return result;
        }
    }
}
