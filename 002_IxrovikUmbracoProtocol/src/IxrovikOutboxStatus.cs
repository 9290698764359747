namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// The journal's outbox section of the status answer. No consumer reads a member of it; it is
/// present so the section binds as an object.
/// </summary>
public sealed record IxrovikOutboxStatus;
