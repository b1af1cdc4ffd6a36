using Boost.App.Core.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Boost.Tests;

/// <summary>
/// Points the application's shared directory at a temporary folder, the way a deployment does:
/// a <c>.shared-path</c> pointer file beside the running program.
/// </summary>
public sealed class SharedRoot : IDisposable
{
    private readonly TempDir _dir = new();

    public SharedRoot()
    {
        SharedDirectoryProvider.WritePointerFile(AppContext.BaseDirectory, _dir.Path);
        SharedDirectoryProvider.ResetCache();
    }

    public string Path => _dir.Path;

    public void Dispose()
    {
        File.Delete(System.IO.Path.Combine(AppContext.BaseDirectory, ".shared-path"));
        SharedDirectoryProvider.ResetCache();
        _dir.Dispose();
    }
}
