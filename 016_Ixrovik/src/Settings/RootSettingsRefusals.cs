/*
 * String refusal codes for root settings changes, covering empty requests, unknown, conflicting or
 * unavailable settings, bad values, and environment labels and colors.
 */
namespace Ixrovik.Settings;

public static class RootSettingsRefusals
{
	public const string RequestEmpty = "request-empty";
	/// <summary>
	/// Same string as TranslationSettingsRefusals.SettingUnknown.
	/// </summary>
	public const string SettingUnknown = "setting-unknown";
	public const string SettingConflict = "setting-conflict";
	public const string SettingUnavailable = "setting-unavailable";
	public const string ValueInvalid = "value-invalid";
	public const string ValueOutOfRange = "value-out-of-range";
	public const string EnvironmentLabelInvalid = "environment-label-invalid";
	public const string EnvironmentColorInvalid = "environment-color-invalid";
	/// <summary>
	/// Same string as ReviewerSettingsRefusals.AgentProfileUnknown.
	/// </summary>
	public const string AgentProfileUnknown = "agent-profile-unknown";
}
