/*
 * Holds one resolved snapshot of the settings-backend decision as plain mutable properties. A new
 * instance starts with FenceProtocol 1, an empty DefaultsChecksum and CutoverReady "A5", and the
 * other members stay at their type defaults until the bootstrap or a caller sets them.
 */
using System.Security.Cryptography;

namespace Ixrovik.Settings.Cutover
{
    public sealed class SettingsBackendState : ISettingsBackendState
    {
        public SettingsBackendKind Kind { get; set; }
        public SettingsBackendCutoverPhase Phase { get; set; }
        public long Epoch { get; set; }
        public int FenceProtocol { get; set; } = 1;
        public bool Fenced { get; set; }
        public bool Ambiguous { get; set; }
        public bool Unreachable { get; set; }
        public string Reason { get; set; }
        public string DefaultsChecksum { get; set; } = string.Empty;
        public SettingsBackendFloor Floor { get; set; }
        public string CutoverReady { get; set; } = "A5";
        public SettingsBackendMarkerReadKind Marker { get; set; }
        public bool GuardArmed { get; set; }
    }
}
