namespace Ixrovik.Umbraco.Server.Reads;

/// <summary>
/// What one Umbraco read proof stands for: a person's own Umbraco account, proven under the link
/// scope of one installation. A write the store announces under a scope drops that scope's proofs.
/// </summary>
internal sealed record UmbracoReadProofKey(string Scope, string Subject);
