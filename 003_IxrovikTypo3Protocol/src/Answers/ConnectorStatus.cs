using System.Text.Json;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Data payload of a <c>ConnectorStatus</c> answer frame. An unprivileged caller receives the least-privilege
/// subset only — the gating <c>keys</c>, <c>hooks</c>, <c>frontend</c>, <c>nonces</c> and <c>cache</c> blocks are
/// omitted, surfaced as <c>null</c>.
/// </summary>
public sealed record ConnectorStatus(
    string Installation,
    string Version,
    StatusTypo3 Typo3,
    StatusWorkspace Workspace,
    StatusJournal Journal,
    StatusLog Log,
    long? RetryHorizon,
    StatusDatabase Database,
    StatusPreview Preview,
    StatusGroup OptInGroup,
    JsonElement? Keys = null,
    JsonElement? Hooks = null,
    JsonElement? Frontend = null,
    JsonElement? Nonces = null,
    JsonElement? Cache = null);
