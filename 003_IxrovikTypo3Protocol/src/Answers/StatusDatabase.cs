using System.Text.Json;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>The <c>database</c> block of <c>status.summary</c> — the platform and its bookkeeping knobs.</summary>
public sealed record StatusDatabase(
	string Platform,
	string Version,
	bool? DurableOnCommit,
	JsonElement? Basis,
	bool? PersistentConnection,
	string MutationLock,
	JsonElement? OneConnection = null);
