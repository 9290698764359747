namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// An error scoped to the request as a whole rather than to one of its parts.
///
/// <para>Distinct from <see cref="IxrovikFieldError"/>, which names a value's
/// position in the request: a request-level error names the request, so it needs
/// no location at all.</para>
///
/// <para><paramref name="Reason"/> is a stable, machine-readable token;
/// <paramref name="Detail"/> is human-readable prose and may vary. A consumer
/// should branch on <c>Reason</c>.</para>
///
/// <para>This carries no key of its own. On a failed <c>edit</c> the transport
/// wraps it in <c>IxrovikCommandResult</c> together with the echoed key.</para>
/// </summary>
public sealed record IxrovikError(
    string Reason,
    string Detail);
