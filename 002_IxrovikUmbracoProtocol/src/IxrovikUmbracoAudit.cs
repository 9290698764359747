namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     A durable checkpoint, stored and returned verbatim.
/// </summary>
/// <param name="State">
///     The opaque checkpoint state.
/// </param>
/// <param name="Audited">
///     The identifiers, in order, of the most recent checkpoint advances.
/// </param>
public sealed record IxrovikUmbracoAudit(string State, IReadOnlyList<string> Audited);
