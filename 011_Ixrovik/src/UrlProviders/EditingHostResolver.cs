using Ixrovik.Content.Contracts;

namespace Ixrovik.UrlProviders;

/// <summary>
/// Tags that record which source chose the editing host. These strings are compared and may be
/// stored, so changing a value breaks existing matches.
/// </summary>
public static class EditingHostSelectionSources
{
    public const string Environment = "environment";
    public const string HostConnectionString = "host-connection-string";
    public const string SxaPredefinedEditingHost = "sxa-predefined-editing-host";
    public const string DirectSettings = "direct-settings";
    public const string RenderingHostReference = "rendering-host-reference";
    public const string GlobalSetting = "global-setting";
}

/// <summary>
/// Retained for the native Experience Editor/personalization URL slice.
/// Given (page, place, siteName), resolve an editing host descriptor + the ItemID rewritten for
/// the target database.
/// </summary>
public interface IEditingHostResolver
{
    /// <summary>
    /// Yields null when no editing host can be resolved. Both place and siteName may be null.
    /// </summary>
    EditingHostSelection? TryResolve(ContentRef page, string? place, string? siteName);
}
