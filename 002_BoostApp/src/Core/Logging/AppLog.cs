/*
 * Forwards messages to one process-wide IDeployLog set by Initialize, running each through
 * LogRedactor.Redact first. Until Initialize runs, every call is dropped, because each method
 * checks for a null log before doing anything.
 */
using Boost.Deployment;

namespace Boost.App.Core.Logging;

public static class AppLog
{
    private static IDeployLog _log;

    public static bool IsInitialized => _log != null;

    public static string FilePath { get; private set; } = string.Empty;

    public static void Initialize(IDeployLog log, string filePath)
    {
        _log = log;
        FilePath = filePath;
    }

    public static void Info(string message) => _log?.Info(LogRedactor.Redact(message));

    public static void Warn(string message) => _log?.Warn(LogRedactor.Redact(message));

    public static void Error(string message, Exception exception = null)
    {
        if (_log == null)
        {
            return;
        }

        // The exception's ToString output is appended on a new line before redaction, so secrets
        // in exception text are masked too.
        string text = exception == null
            ? message
            : message + Environment.NewLine + exception;

        _log.Error(LogRedactor.Redact(text));
    }
}
