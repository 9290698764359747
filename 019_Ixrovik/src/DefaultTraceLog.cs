/*
 * Adapts Sitecore's static Log to ITraceLog, passing typeof(T) as the log owner in generic methods
 * and this instance in non-generic ones. Info and Debug both write at debug level. IfTracing runs
 * a callback only when debug logging is enabled and hands it a TraceLogger<T>. That logger
 * forwards Debug to this log's Debug<T>, so the callback's messages carry the same owner type.
 */
using System;

namespace Ixrovik
{
    public class DefaultTraceLog : ITraceLog
    {
        public void Info<T>(string message)
        {
            Sitecore.Diagnostics.Log.Debug(message, (object)typeof(T));
        }

        public void Info(string message)
        {
            Sitecore.Diagnostics.Log.Debug(message, this);
        }

        public void Error<T>(string message)
        {
            Sitecore.Diagnostics.Log.Error(message, typeof(T));
        }

        public void Error<T>(Exception exception)
        {
            Sitecore.Diagnostics.Log.Error(exception.Message, exception, typeof(T));
        }

        public void Error<T>(string message, Exception exception)
        {
            Sitecore.Diagnostics.Log.Error(message, exception, typeof(T));
        }

        public void Warn<T>(string message)
        {
            Sitecore.Diagnostics.Log.Warn(message, (object)typeof(T));
        }

        public void Warn(string message)
        {
            Sitecore.Diagnostics.Log.Warn(message, this);
        }

        public void Debug<T>(string message)
        {
            Sitecore.Diagnostics.Log.Debug(message, (object)typeof(T));
        }

        /// <summary>
        /// Lets callers avoid building costly trace messages when debug logging is off, since the
        /// action is never invoked then.
        /// </summary>
        public void IfTracing<T>(Action<ITraceLogger> action)
        {
            if (Sitecore.Diagnostics.Log.IsDebugEnabled)
            {
                action(new TraceLogger<T>(this));
            }
        }

        /// <summary>
        /// Holds the parent log so messages written through the callback keep T as their owner.
        /// </summary>
        private sealed class TraceLogger<T> : ITraceLogger
        {
            private readonly ITraceLog _traceLog;

            public TraceLogger(ITraceLog traceLog)
            {
                _traceLog = traceLog;
            }

            public void Debug(string message)
            {
                _traceLog.Debug<T>(message);
            }
        }
    }
}
