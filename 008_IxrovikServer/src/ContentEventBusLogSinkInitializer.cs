using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Changes;

namespace Ixrovik.Server;

/// <summary>
/// Wires the content changelog LogSink to the host logger once DI and logging are
/// fully configured (static ContentEventBus has no ILogger of its own).
/// </summary>
internal sealed class ContentEventBusLogSinkInitializer(ILogger<ContentEventBusLogSinkInitializer> logger) : IHostedService
{
	private readonly ILogger<ContentEventBusLogSinkInitializer> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

	public Task StartAsync(CancellationToken cancellationToken)
	{
		// Replaces any sink set before it, so the last assignment wins; both shapes log at Error
		// level, with the exception attached only when one is given.
		ContentEventBus.LogSink = (message, exception) =>
		{
			if (exception == null)
			{
				_logger.LogError("{Message}", message);
			}
			else
			{
				_logger.LogError(exception, "{Message}", message);
			}
		};

		return Task.CompletedTask;
	}

	/// <summary>
	/// The sink is left in place on stop.
	/// </summary>
	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
