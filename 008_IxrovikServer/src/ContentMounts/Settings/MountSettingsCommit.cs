/*
 * A commit's outcome, with its failure exception if any; Committed is one shared instance without
 * one.
 */
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Server.ContentMounts.Settings;

internal sealed record MountSettingsCommit(
    MountSettingsCommitOutcome Outcome,
    Exception? Failure = null)
{
    public static MountSettingsCommit Committed { get; } = new(MountSettingsCommitOutcome.Committed);
}
