/*
 * Adapts IDeployLog to Microsoft.Extensions.Logging. Each CreateLogger call returns a new
 * DeployLogger that shares the one log and is tagged with a shortened category name.
 */
using Boost.Deployment;
using Microsoft.Extensions.Logging;

namespace Boost.App.Core.Logging;

public sealed class DeployLogLoggerProvider : ILoggerProvider
{
    private readonly IDeployLog _log;

    public DeployLogLoggerProvider(IDeployLog log)
    {
        _log = log;
    }

    public ILogger CreateLogger(string categoryName) => new DeployLogger(_log, ShortCategory(categoryName));

    public void Dispose()
    {
    }

    private static string ShortCategory(string categoryName)
    {
        // Keeps the text after the last dot, so "Boost.App.Services.Sync" becomes "Sync". A name
        // with no dot is kept whole.
        int dot = categoryName.LastIndexOf('.');
        return dot >= 0 ? categoryName.Substring(dot + 1) : categoryName;
    }
}
