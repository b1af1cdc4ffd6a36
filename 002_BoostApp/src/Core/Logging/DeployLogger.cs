/*
 * Implements ILogger on top of IDeployLog. Each entry is formatted, prefixed with its category in
 * brackets and given the exception text if there is one. It is then redacted and routed by level
 * to Error, Warn or Info. Scopes are not tracked: BeginScope hands back one shared disposable that
 * does nothing.
 */
using Boost.Deployment;
using Microsoft.Extensions.Logging;

namespace Boost.App.Core.Logging;

internal sealed class DeployLogger : ILogger
{
    private readonly IDeployLog _log;
    private readonly string _category;

    public DeployLogger(IDeployLog log, string category)
    {
        _log = log;
        _category = category;
    }

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

    /// <summary>
    /// Every level except None counts as enabled, so Trace and Debug entries are written too.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        string text = "[" + _category + "] " + formatter(state, exception);
        if (exception != null)
        {
            // The exception is appended before the Redact call, so its message and stack text pass
            // through the same masking.
            text += Environment.NewLine + exception;
        }
        text = LogRedactor.Redact(text);

        switch (logLevel)
        {
            case LogLevel.Critical:
            case LogLevel.Error:
                _log.Error(text);
                break;
            case LogLevel.Warning:
                _log.Warn(text);
                break;
            // Trace, Debug and Information all end up here.
            default:
                _log.Info(text);
                break;
        }
    }
}

internal sealed class NullScope : IDisposable
{
    /// <summary>
    /// One shared instance; since Dispose does nothing, it may be disposed any number of times.
    /// </summary>
    public static readonly NullScope Instance = new();

    private NullScope()
    {
    }

    public void Dispose()
    {
    }
}
