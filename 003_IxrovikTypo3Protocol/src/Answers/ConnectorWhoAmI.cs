using System.Collections.Generic;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Data payload of a <c>ConnectorWhoAmI</c> answer frame — the connections the connector holds for the
/// authenticated user API key: its groups and their workspaces (prd.md §5.3.10).
/// </summary>
public sealed record ConnectorWhoAmI(
    long Uid,
    string User,
    bool Enabled,
    bool Admin,
    IReadOnlyList<WhoAmIGroup> Groups,
    IReadOnlyList<WhoAmIWorkspace> Workspaces);
