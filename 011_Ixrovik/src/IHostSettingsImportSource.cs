/*
 * DryRun previews settings candidates, Import applies them and returns a Guid, and Cutover takes a
 * settle time in seconds and a strict flag.
 */
using Ixrovik.Settings.Cutover;

namespace Ixrovik;

/// <summary>Host-owned settings import/cutover resources.</summary>
public interface IHostSettingsImportSource
{
    SettingsImportPreview DryRun(IReadOnlyCollection<SettingsImportCandidate> candidates);
    Guid Import(IReadOnlyCollection<SettingsImportCandidate> candidates);
    object Cutover(int settleSeconds, bool strict);
}
