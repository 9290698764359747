using Microsoft.Extensions.Logging;
using Ixrovik.Changes;

namespace Ixrovik.Server.Host;

/// <summary>
/// HostCore's <see cref="ITraceLog"/> over the host's own logger: Info, Warn,
/// Error and Debug route to the matching log levels, under the caller's type as
/// category or the default category; <see cref="IfTracing{T}"/> hands a trace
/// stage to the action only when Debug is enabled. No event-hub forward ships
/// here — a host wanting it composes a decorator over this service.
/// </summary>
internal sealed class LoggerTraceLog : ITraceLog
{
    /// <summary>
    /// Used when typeof(T).FullName is null, for example for generic parameters that are not
    /// closed, and for the non-generic overloads.
    /// </summary>
    private const string DefaultCategory = "Ixrovik";

    private readonly ILoggerFactory _loggers;

    public LoggerTraceLog(ILoggerFactory loggers)
    {
        _loggers = loggers ?? throw new ArgumentNullException(nameof(loggers));
    }

    /// <summary>
    /// A new category logger is requested per call; no logger is cached here.
    /// </summary>
    private ILogger For<T>() => _loggers.CreateLogger(typeof(T).FullName ?? DefaultCategory);

    private ILogger Default => _loggers.CreateLogger(DefaultCategory);

    public void Info<T>(string message) => For<T>().LogInformation("{Message}", IxrovikLogPrefix.Apply(message));

    public void Info(string message) => Default.LogInformation("{Message}", IxrovikLogPrefix.Apply(message));

    public void Error<T>(string message) => For<T>().LogError("{Message}", IxrovikLogPrefix.Apply(message));

    public void Error(string message) => Default.LogError("{Message}", IxrovikLogPrefix.Apply(message));

    /// <summary>
    /// With a null exception, Message becomes null before the prefix is applied, and LogError still
    /// runs with a null exception.
    /// </summary>
    public void Error<T>(Exception exception) =>
        For<T>().LogError(exception, "{Message}", IxrovikLogPrefix.Apply(exception?.Message));

    public void Error(Exception exception) =>
        Default.LogError(exception, "{Message}", IxrovikLogPrefix.Apply(exception?.Message));

    public void Error<T>(string message, Exception exception) =>
        For<T>().LogError(exception, "{Message}", IxrovikLogPrefix.Apply(message));

    public void Error(string message, Exception exception) =>
        Default.LogError(exception, "{Message}", IxrovikLogPrefix.Apply(message));

    public void Warn<T>(string message) => For<T>().LogWarning("{Message}", IxrovikLogPrefix.Apply(message));

    public void Warn<T>(string message, Exception exception) =>
        For<T>().LogWarning(exception, "{Message}", IxrovikLogPrefix.Apply(message));

    public void Warn(string message) => Default.LogWarning("{Message}", IxrovikLogPrefix.Apply(message));

    public void Warn(string message, Exception exception) =>
        Default.LogWarning(exception, "{Message}", IxrovikLogPrefix.Apply(message));

    public void Debug<T>(string message) => For<T>().LogDebug("{Message}", IxrovikLogPrefix.Apply(message));

    public void IfTracing<T>(Action<ITraceLogger> action)
    {
        ILogger logger = For<T>();

        // The action runs only when Debug is on for T's category, so expensive trace text is built
        // only when it will be written.
        if (logger.IsEnabled(LogLevel.Debug))
        {
            action(new TraceLogger(logger));
        }
    }

    /// <summary>The trace stage over the call site's category logger: calls reach it unconditionally, so the Debug gate stays the caller's <see cref="ITraceLog.IfTracing{T}"/>.</summary>
    private sealed class TraceLogger : ITraceLogger
    {
        private readonly ILogger _logger;

        public TraceLogger(ILogger logger) => _logger = logger;

        public void Debug(string message) => _logger.LogDebug("{Message}", IxrovikLogPrefix.Apply(message));
    }
}
