/*
 * String constants naming the four storage kinds a field can report.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Storage discriminators.
/// </summary>
public static class FieldStorage
{
	public const string Value = "value";
	public const string Relation = "relation";
	public const string Files = "files";
	public const string Owned = "owned";
}
