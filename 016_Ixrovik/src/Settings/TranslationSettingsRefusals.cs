/*
 * Refusal codes for translation settings. They cover providers and their fields, models,
 * languages, content types, number values and setting changes.
 */
namespace Ixrovik.Settings;

public static class TranslationSettingsRefusals
{
	public const string ProviderUnknown = "provider-unknown";
	public const string ProviderNotConfigured = "provider-not-configured";
	/// <summary>
	/// The field code values carry a provider-field prefix that the member names leave out.
	/// </summary>
	public const string FieldUnknown = "provider-field-unknown";
	public const string FieldRequired = "provider-field-required";
	public const string FieldInvalid = "provider-field-invalid";
	public const string FieldNotStorable = "provider-field-not-storable";
	public const string ModelUnknown = "model-unknown";
	public const string LanguageUnknown = "language-unknown";
	public const string ContentTypeUnknown = "content-type-unknown";
	public const string ContentTypeNotStorable = "content-type-not-storable";
	public const string NumberInvalid = "setting-number-invalid";
	public const string SettingUnknown = "setting-unknown";
	/// <summary>
	/// The value is setting-set-and-reset, not setting-conflict as in RootSettingsRefusals,
	/// although SettingUnknown shares its value with the root codes.
	/// </summary>
	public const string SettingConflict = "setting-set-and-reset";
}
