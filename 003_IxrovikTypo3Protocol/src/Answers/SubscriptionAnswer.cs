/*
 * Immutable record of an Id, a Url, and a Created flag.
 */
namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record SubscriptionAnswer(
	string Id,
	string Url,
	bool Created);
