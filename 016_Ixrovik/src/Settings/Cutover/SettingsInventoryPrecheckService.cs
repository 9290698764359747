/*
 * Validates a writer inventory against the registered cluster instances and, if it passes, records
 * it in the cutover state. The validation result is returned as is. The state is only written
 * after a clean result, inside a transition that can refuse the change by phase or by lock.
 */
using System;
using System.Linq;

namespace Ixrovik.Settings.Cutover
{
    public sealed class SettingsInventoryPrecheckService
    {
        private readonly Cluster.IClusterRegistryStore _registry;
        private readonly SettingsBackendCutoverStateStore _stateStore;

        public SettingsInventoryPrecheckService(Cluster.IClusterRegistryStore registry, SettingsBackendCutoverStateStore stateStore)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        }

        public SettingsInventoryValidationResult Precheck(SettingsWriterInventory inventory, string? defaultsChecksum, SettingsBackendFloor floor)
        {
            // An invalid result returns here, before any state is touched.
            var result = SettingsInventoryValidator.Validate(inventory, _registry.GetRegisteredInstances(), defaultsChecksum, floor);
            if (!result.IsValid) return result;
            if (!_stateStore.TryTransition(current =>
            {
                // A missing stored state is replaced by a new one before the phase check.
                current ??= new SettingsBackendCutoverState();
                if (current.Phase is not (SettingsBackendCutoverPhase.ItemBacked or SettingsBackendCutoverPhase.Imported or SettingsBackendCutoverPhase.Verified))
                    throw new SettingsCutoverException("settings-cutover-phase", "Writer inventory can only be changed before the guarded phase.");
                var next = current.Clone();
                // Raising the epoch means each node must report the new value before
                // SettingsCutoverQuorumValidator accepts it.
                next.Epoch++;
                next.ExpectedNodes = inventory.Nodes.Select(value => new SettingsBackendExpectedNode
                {
                    InstanceId = value.InstanceId,
                    OperatorNote = value.OperatorNote,
                    Decommissioned = value.Decommissioned
                }).ToList();
                next.InventoryChecksum = result.InventoryChecksum;
                return next;
            }, TimeSpan.FromSeconds(30)))
            {
                // A false result from TryTransition within the 30-second wait is reported with
                // this lock code.
                throw new SettingsCutoverException("settings-cutover-lock-unavailable", "The cutover lifecycle lock is held by another operation.");
            }
            return result;
        }
    }
}
