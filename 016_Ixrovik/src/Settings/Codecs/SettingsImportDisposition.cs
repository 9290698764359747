namespace Ixrovik.Settings.Codecs;

/// <summary>
/// Only Store means the item differs from what the defaults ship.
/// </summary>
public enum SettingsImportDisposition
{
	// Not customized: the defaults may update or remove it freely.
	Pristine,

	// Customized, but to exactly the shipped value.
	ValueIdentical,

	// Customized to something the embedded defaults don't ship.
	Store
}
