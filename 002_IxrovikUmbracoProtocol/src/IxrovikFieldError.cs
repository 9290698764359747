namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// One value's obstructions: the validation messages the double gave for one
/// <c>(Alias, Culture, Segment)</c>.
///
/// <para>One record, regardless of where it appears: in the <c>edit</c> command's
/// <c>ProblemDetails.extensions.errors</c> for a rejected proposal, or in an
/// event's <c>invalid</c> for a recorded-but-invalid draft. The two carry the
/// same value coordinate, so the transport shapes it once. Neither is a faulted
/// command result - a proposal naming an unknown alias is not a failed edit, it
/// is a contradicted model, and it does not fault the command.</para>
///
/// <para><paramref name="Messages"/> are human-readable, as the double wrote
/// them.</para>
/// </summary>
public sealed record IxrovikFieldError(
    string Alias,
    string? Culture,
    string? Segment,
    IReadOnlyList<string> Messages);
