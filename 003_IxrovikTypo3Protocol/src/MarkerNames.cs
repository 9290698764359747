/*
 * Constant spellings for a marker vocabulary, a record kind, HTML data attributes and a language
 * sentinel.
 */
namespace Ixrovik.Typo3.Protocol;

/// <summary>
/// Marker vocabulary and attribute spellings.
/// </summary>
public static class MarkerNames
{
	public const string Vocabulary = "typo3";
	public const string RecordKind = "record";
	/// <summary>
	/// This name and the four after it use the HTML data- attribute form with a shared data-t3-
	/// prefix.
	/// </summary>
	public const string Table = "data-t3-table";
	public const string Uid = "data-t3-uid";
	public const string Field = "data-t3-field";
	public const string Language = "data-t3-language";
	public const string RichText = "data-t3-richtext";
	/// <summary>
	/// A sentinel of -1, distinct from any zero or positive language value.
	/// </summary>
	public const int AllLanguages = -1;
}
