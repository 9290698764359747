/*
 * Takes an exception for reporting; no change or publisher is passed along with it.
 */
using System;

namespace Ixrovik.Settings.Sql;

public interface ISettingsChangePublicationErrorSink
{
	void Report(Exception exception);
}
