namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The timings outside edits are journaled and settled by, shared by the subscriptions and the settler.
/// </summary>
internal static class OutsideEditTimings
{
    /// <summary>How long after a subscription turns on before its outside edits are journaled.</summary>
    public static TimeSpan JournalingDelay { get; } = TimeSpan.FromSeconds(20);

    /// <summary>Quiet time an edit needs without new changes before it settles.</summary>
    public static TimeSpan QuietPeriod { get; } = TimeSpan.FromSeconds(30);
}
