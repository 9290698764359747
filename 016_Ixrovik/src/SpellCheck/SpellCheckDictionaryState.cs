namespace Ixrovik.SpellCheck;

/// <summary>
/// Downloading lasts until the download ends as Available or Unavailable.
/// </summary>
public enum SpellCheckDictionaryState
{
	// No shipped descriptor; not offered yet.
	Unsupported,

	// No usable artifact and download not yet attempted.
	Missing,

	// Download attempted, not yet terminal.
	Downloading,

	// Download or open failed.
	Unavailable,

	// Dictionary is offered.
	Available
}
