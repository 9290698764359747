namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One node a declared step failed on: its <paramref name="Uuid"/>, the
/// <paramref name="Refusal"/> that blocked it, and optionally
/// <paramref name="Aspect"/>/<paramref name="Token"/>/<paramref name="Current"/>/
/// <paramref name="Version"/>/<paramref name="Reasons"/>/<paramref name="Reason"/>/
/// <paramref name="Message"/> describing the failure.
/// </summary>
public sealed record JobFailure(
    string Uuid,
    string Refusal,
    string? Aspect = null,
    string? Token = null,
    string? Current = null,
    string? Version = null,
    IReadOnlyList<string>? Reasons = null,
    string? Reason = null,
    string? Message = null);
