namespace Ixrovik.Settings;

/// <summary>
/// Attaches settings at startup.
/// </summary>
public interface ISettingsStartupAttachment
{
    /// <summary>
    /// Runs once at startup, so it must cope with settings that already exist.
    /// </summary>
    void Attach();
}
