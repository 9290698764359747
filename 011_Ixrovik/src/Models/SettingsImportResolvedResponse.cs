/*
 * Pairs an optional resolved string with a SettingsImportDecision value.
 */
using Ixrovik.Settings.Cutover;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class SettingsImportResolvedResponse
{
    public string? Resolved { get; set; }

    public SettingsImportDecision Decision { get; set; }
}
