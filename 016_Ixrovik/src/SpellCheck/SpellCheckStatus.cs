// Wire vocabulary shared with the frontend editors.
namespace Ixrovik.SpellCheck;

/// <summary>
/// Seven lowercase status strings. Five match SpellCheckDictionaryState member names, while Failed
/// and Disabled have no counterpart there.
/// </summary>
public static class SpellCheckStatus
{
	public const string Available = "available";
	public const string Downloading = "downloading";
	public const string Unavailable = "unavailable";
	public const string Unsupported = "unsupported";
	public const string Missing = "missing";
	public const string Failed = "failed";
	public const string Disabled = "disabled";
}
