/*
 * Holds the expected backend nodes of a settings writer inventory, and the result of validating
 * one, which is valid exactly when no errors were recorded.
 */
namespace Ixrovik.Settings.Cutover;

public sealed class SettingsWriterInventory
{
    public List<SettingsBackendExpectedNode> Nodes { get; set; } = new();
}

public sealed class SettingsInventoryValidationResult
{
    public bool IsValid => Errors.Count == 0;
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string InventoryChecksum { get; set; } = string.Empty;
}
