/*
 * Plain data holders for a node's recorded backend choice and epoch, and for the outcome of
 * reading that marker.
 */
namespace Ixrovik.Settings.Cutover;

public sealed class SettingsBackendNodeMarker
{
    public SettingsBackendKind DesiredBackend { get; set; }
    public long Epoch { get; set; }
    public DateTimeOffset WrittenAtUtc { get; set; }
}

public sealed class SettingsBackendNodeMarkerRead
{
    public SettingsBackendMarkerReadKind Kind { get; set; }
    public SettingsBackendNodeMarker? Marker { get; set; }
    public string? Diagnostic { get; set; }
}
