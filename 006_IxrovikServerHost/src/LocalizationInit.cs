/*
 * Runs the localization Init's Process once with null when the host starts, unless startup is
 * already cancelled; stopping does nothing.
 */
namespace Ixrovik.Server.Host;
internal sealed class LocalizationInit:Microsoft.Extensions.Hosting.IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        new Ixrovik.Localization.Init().Process(null);
        return Task.CompletedTask;
    }
    public Task StopAsync(CancellationToken cancellationToken)=>Task.CompletedTask;
}
