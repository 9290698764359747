/*
 * Eight kinds of translation provider field, from plain text to secret.
 */
namespace Ixrovik.Settings;

public enum TranslationProviderFieldType
{
	Text,
	Multiline,
	Number,
	Checkbox,
	Choice,
	ModelReference,
	Languages,
	Secret
}
