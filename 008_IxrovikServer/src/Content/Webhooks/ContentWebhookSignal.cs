namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// Wakes the inbox's readers when a delivery is kept, so they need not wait out their poll
/// interval. A wake that comes while nobody waits is kept for the next wait.
/// </summary>
internal sealed class ContentWebhookSignal
{
    private readonly SemaphoreSlim _wake = new(0, 1);

    public void Wake()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake is already pending; one is enough.
        }
    }

    /// <summary>Waits for a wake or the timeout; true when woken.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => _wake.WaitAsync(timeout, cancellationToken);
}
