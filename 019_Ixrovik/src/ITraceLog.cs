/*
 * Logging contract with info, warning, error and debug levels, overloads keyed by a type
 * parameter, and a tracing hook that takes a callback.
 */
using System;

namespace Ixrovik;

public interface ITraceLog
{
	void Info<T>(string message);

	void Info(string message);

	void Error<T>(string message);

	void Error<T>(Exception exception);

	void Error<T>(string message, Exception exception);

	void Warn<T>(string message);

	void Warn(string message);

	void Debug<T>(string message);

	void IfTracing<T>(Action<ITraceLogger> action);
}
