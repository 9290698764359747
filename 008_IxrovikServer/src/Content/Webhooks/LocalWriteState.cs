namespace Ixrovik.Server.Content.Webhooks;

/// <summary>The state of a journaled local write.</summary>
internal enum LocalWriteState : byte
{
    /// <summary>
    /// It starts at 1, so zero never reads as a journaled state.
    /// </summary>
    Intent = 1,
    Acked = 2,
    Failed = 3,
}
