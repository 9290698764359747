namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>Whether a settings change was committed.</summary>
internal enum MountSettingsCommitOutcome
{
    Committed = 0,
    NotCommitted = 1,
    /// <summary>
    /// Unknown means it is not known whether the change was committed.
    /// </summary>
    Unknown = 2,
}
