using Microsoft.Extensions.Logging;
using Ixrovik.Settings;

namespace Ixrovik.Server;

/// <summary>
/// Logs an exception thrown by an agent settings observer, naming the observer and the change.
/// </summary>
internal sealed class RuntimeAgentSettingsObserverErrorSink(ILogger<RuntimeAgentSettingsObserverErrorSink> logger) : ISettingsChangeObserverErrorSink
{
	public void Report(ISettingsChangeObserver observer, AgentSettingsChangedEvent change, Exception exception)
		=> logger.LogError(exception, "Agent settings observer {Observer} failed for {Action} on {Area}",
			observer.GetType().Name, change.Action, change.Area);
}
