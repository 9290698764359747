namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// <c>GET /.well-known/connector/whoami</c> — who a credential resolves to: user, email, whether
/// it is enabled, and its roles and groups, taken as received.
/// </summary>
public sealed record ConnectorWhoAmI(
    string User,
    string Email,
    bool Enabled,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Groups);
