using System;
using System.Collections.Generic;
using Ixrovik.Settings.Codecs;

namespace Ixrovik.Settings.Export;

/// <summary>Raised when a settings export is refused; <see cref="Code"/> names the reason.</summary>
public sealed class SettingsExportException : InvalidOperationException
{
    public SettingsExportException(string code, string message)
        : base(message) => Code = code;

    public string Code { get; }
}

/// <summary>One encoded settings artifact.</summary>
public sealed class SettingsExportArtifact
{
    /// <summary>
    /// Everything defaults to empty rather than null, so consumers need no null checks except on
    /// Warning.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string AssemblyName { get; set; } = string.Empty;
    public string ResourceName { get; set; } = string.Empty;
    public byte[] Utf8Bytes { get; set; } = Array.Empty<byte>();
    public string? Warning { get; set; }
}

/// <summary>Result of comparing a stored settings document with its file.</summary>
public sealed class SettingsVerifyResult
{
    public bool Matches { get; set; }

    public string Key { get; set; } = string.Empty;

    public string? Diagnostic { get; set; }
}

/// <summary>Outcome of a settings prune: the applied actions and the conflicts.</summary>
public sealed class SettingsPruneResult
{
    public List<SettingsPruneAction> Applied { get; } = new();
    /// <summary>
    /// Both lists are read-only properties that start empty; callers add to them rather than
    /// replacing them.
    /// </summary>
    public List<SettingsPruneAction> Conflicts { get; } = new();
}
