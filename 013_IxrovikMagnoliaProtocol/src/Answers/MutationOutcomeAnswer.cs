/*
 * Immutable record pairing a mutation state with an optional receipt and job identifier; the
 * constants name the expected states, but the constructor does not enforce them.
 */
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Protocol.Answers;

public sealed record MutationOutcomeAnswer(string State, MutationAnswer? Receipt = null, string? JobId = null)
{
  public const string InProgress = "in-progress";
  public const string Committed = "committed";
  public const string NotCommitted = "not-committed";
  public const string Unknown = "unknown";
}
