namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>An answer with both halves: the asked-for names all appear,
/// resolved or under <see cref="Refused"/>, and in the ask's order.</summary>
public sealed record RecordsAnswer(IReadOnlyList<CoordinateAnswer> Records, IReadOnlyList<RefusedRecord> Refused);
