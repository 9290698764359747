namespace Ixrovik.Server.Security;

/// <summary>
/// One vaulted credential.
/// </summary>
public sealed record VaultedCredential(
    long Id,
    string Provider,
    string Scope,
    string Secret,
    long Version,
    string? BrokenReason);
