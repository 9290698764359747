namespace Ixrovik.Server.Content.Webhooks;

/// <summary>The state of a burst of outside edits.</summary>
internal enum OutsideBurstState : byte
{
    /// <summary>
    /// It starts at 1; zero is not a burst state.
    /// </summary>
    Open = 1,
    Settled = 2,
    Closed = 3,
    Cancelled = 4,
}
