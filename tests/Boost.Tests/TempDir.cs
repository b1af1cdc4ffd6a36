namespace Boost.Tests;

/// <summary>A temporary folder that is removed when the test ends.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("boost-tests-").FullName;

    public void Dispose()
    {
        foreach (var f in Directory.GetFiles(Path, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(Path, recursive: true);
    }
}
