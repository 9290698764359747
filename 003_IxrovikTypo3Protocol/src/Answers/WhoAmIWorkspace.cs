/*
 * Record of Uid and Title, with Access as the only nullable member.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record WhoAmIWorkspace(
	long Uid,
	string Title,
	string? Access);
