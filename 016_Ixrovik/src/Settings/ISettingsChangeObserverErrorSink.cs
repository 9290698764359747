/*
 * Reports an exception together with the observer and the change event it is tied to.
 */
using System;

namespace Ixrovik.Settings;

public interface ISettingsChangeObserverErrorSink
{
	void Report(ISettingsChangeObserver observer, AgentSettingsChangedEvent change, Exception exception);
}
