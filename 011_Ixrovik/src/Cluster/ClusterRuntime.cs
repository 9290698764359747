/*
 * Registers this process in the cluster instance registry and keeps its row fresh. Construction
 * loads cluster options and creates a per-process signing key id and secret. It then writes one
 * heartbeat at once and repeats it on a timer. Each heartbeat records identity, base URL, signing
 * material and a capabilities JSON that blends settings-backend state with the persisted cutover
 * phase. Dispose stops the timer and marks the instance inactive. When options are unconfigured
 * nothing is written and no timer exists.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Services;
using Ixrovik.Settings.Cutover;

namespace Ixrovik.Cluster
{
    public sealed class ClusterRuntime : IDisposable
    {
        private const string HeartbeatWorkerName = "ClusterRuntime heartbeat";
        private readonly IClusterRegistryStore _registryStore;
        private readonly ITraceLog _traceLog;
        private readonly DatabaseBackedBackgroundWorkGate _backgroundWorkGate;
        private readonly ISettingsBackendState _settingsBackendState;
        private readonly SettingsBackendCutoverStateStore _cutoverStateStore;
        private readonly Timer _heartbeatTimer;
        private static readonly string[] HeartbeatTables = new[] { "[dbo].[Ixrovik.InstanceRegistry]" };
        private bool _disposed;

        public ClusterRuntime(
            IClusterRegistryStore registryStore,
            ITraceLog traceLog,
            DatabaseBackedBackgroundWorkGate backgroundWorkGate = null,
            ISettingsBackendState settingsBackendState = null,
            SettingsBackendCutoverStateStore cutoverStateStore = null)
        {
            _registryStore = registryStore;
            _traceLog = traceLog;
            _backgroundWorkGate = backgroundWorkGate;
            _settingsBackendState = settingsBackendState;
            _cutoverStateStore = cutoverStateStore;
            Options = ClusterOptions.FromConfiguration();
            // The key id and secret are regenerated on every construction, so a restarted process
            // advertises new signing material in its next heartbeat.
            SigningKeyId = Guid.NewGuid().ToString("N");
            SigningSecret = CreateSigningSecret();

            // Returning here leaves _heartbeatTimer null; Dispose and WriteHeartbeat both tolerate
            // that.
            if (!Options.IsConfigured)
            {
                _traceLog.Warn("[ClusterRuntime] Multi-CM registration is disabled because no cluster instance identity is available.");
                return;
            }

            if (Options.ConfigurationWarnings.Count > 0)
            {
                _traceLog.Warn("[ClusterRuntime] Multi-CM registration is active with configuration warnings: " + string.Join("; ", Options.ConfigurationWarnings));
            }

            // The first heartbeat runs synchronously in the constructor. The timer uses the
            // interval as both due time and period, so the next heartbeat follows one interval
            // later.
            WriteHeartbeat();
            _heartbeatTimer = new Timer(_ => WriteHeartbeat(), null, Options.InstanceHeartbeatInterval, Options.InstanceHeartbeatInterval);
        }

        public ClusterOptions Options { get; }
        public string SigningKeyId { get; }
        public string SigningSecret { get; }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Setting the flag before disposing the timer makes callbacks that start afterwards
            // return early at their _disposed check.
            _disposed = true;
            _heartbeatTimer?.Dispose();
            try
            {
                // Only a configured instance has a registry row to deactivate. A failure here is
                // logged as a warning and not rethrown from Dispose.
                if (Options.IsConfigured)
                    _registryStore.MarkInstanceInactive(Options.InstanceId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<ClusterRuntime>("[ClusterRuntime] Failed to mark instance inactive: " + ex.Message);
            }
        }

        public bool IsCurrentInstance(string instanceId)
        {
            // Blank ids never match; otherwise the comparison ignores case.
            return !string.IsNullOrWhiteSpace(instanceId)
                && string.Equals(Options.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase);
        }

        private void WriteHeartbeat()
        {
            if (_disposed || !Options.IsConfigured)
                return;

            // When a work gate is present, it decides by worker name and registry table whether
            // this tick proceeds; a refusal skips the tick silently.
            if (_backgroundWorkGate != null
                && !_backgroundWorkGate.CanRun(HeartbeatWorkerName, HeartbeatTables))
                return;

            try
            {
                // Defaults come from the live backend state, or 0 and false when none was
                // injected.
                var epoch = _settingsBackendState?.Epoch ?? 0L;
                var fenced = _settingsBackendState?.Fenced ?? false;
                var guardArmed = _settingsBackendState?.GuardArmed ?? false;
                try
                {
                    // A readable persisted cutover state overrides epoch and guard. If reading
                    // throws, a warning is logged and the backend values above are sent unchanged.
                    var state = _cutoverStateStore?.Read();
                    if (state != null)
                    {
                        epoch = state.Epoch;
                        // The guard is armed only in the Writable and RetainedFenced phases.
                        // Fenced can be raised by the persisted phase but never cleared: backend
                        // fenced=false with phase RolledBack gives guardArmed=false and
                        // fenced=true.
                        guardArmed = state.Phase == SettingsBackendCutoverPhase.Writable
                            || state.Phase == SettingsBackendCutoverPhase.RetainedFenced;
                        fenced = fenced || guardArmed
                            || state.Phase == SettingsBackendCutoverPhase.RolledBack;
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<ClusterRuntime>("[ClusterRuntime] Could not refresh settings cutover capabilities: " + ex.Message);
                }

                // Status is written as "active" on every tick, and the row carries the signing
                // secret from construction together with its key id.
                _registryStore.UpsertInstanceHeartbeat(new ClusterInstanceRegistration
                {
                    InstanceId = Options.InstanceId,
                    Type = Options.InstanceType,
                    BaseUrl = Options.InternalBaseUrl,
                    Status = "active",
                    LastSeenMachineName = Environment.MachineName,
                    PublicSigningKey = SigningSecret,
                    SigningKeyId = SigningKeyId,
                    CapabilitiesJson = JsonConvert.SerializeObject(new ClusterCapabilitiesResponseDto
                    {
                        Warnings = Options.ConfigurationWarnings,
                        FenceProtocol = _settingsBackendState?.FenceProtocol ?? 0,
                        CutoverReady = _settingsBackendState?.CutoverReady,
                        DefaultsChecksum = _settingsBackendState?.DefaultsChecksum,
                        Backend = _settingsBackendState?.Kind.ToString().ToLowerInvariant(),
                        Epoch = epoch,
                        Fenced = fenced,
                        Floor = _settingsBackendState?.Floor.ToString().ToLowerInvariant(),
                        GuardArmed = guardArmed
                    })
                });
            }
            catch (Exception ex)
            {
                // With a gate, setup failures it recognises end the tick quietly and other
                // failures go to its own logging; without a gate the error is logged here. No
                // exception escapes, because the timer callback has no caller to catch it.
                if (_backgroundWorkGate != null)
                {
                    if (_backgroundWorkGate.TryHandleSetupException(
                        HeartbeatWorkerName,
                        ex,
                        HeartbeatTables))
                        return;
                    _backgroundWorkGate.LogUnexpectedException(HeartbeatWorkerName, ex);
                    return;
                }

                _traceLog.Error<ClusterRuntime>("[ClusterRuntime] Failed to write instance heartbeat", ex);
            }
        }

        private static string CreateSigningSecret()
        {
            // Draws 32 random bytes from the cryptographic generator and Base64-encodes them into
            // a 44-character string.
            var bytes = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Serialized into CapabilitiesJson. Backend and Floor are lower-cased enum names; they
        /// become null, like CutoverReady and DefaultsChecksum, when no backend state was injected.
        /// </summary>
        private sealed class ClusterCapabilitiesResponseDto
        {
            [JsonProperty("warnings")]
            public System.Collections.Generic.IReadOnlyList<string> Warnings { get; set; }

            [JsonProperty("fenceProtocol")]
            public int FenceProtocol { get; set; }

            [JsonProperty("cutoverReady")]
            public string CutoverReady { get; set; }

            [JsonProperty("defaultsChecksum")]
            public string DefaultsChecksum { get; set; }

            [JsonProperty("backend")]
            public string Backend { get; set; }

            [JsonProperty("epoch")]
            public long Epoch { get; set; }

            [JsonProperty("fenced")]
            public bool Fenced { get; set; }

            [JsonProperty("floor")]
            public string Floor { get; set; }

            [JsonProperty("guardArmed")]
            public bool GuardArmed { get; set; }
        }
    }
}
