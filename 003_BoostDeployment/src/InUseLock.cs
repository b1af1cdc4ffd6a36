namespace Boost.Deployment;

/// <summary>
/// Marks a version directory as in use while this process runs from it: a <c>.inuse-{pid}</c> file
/// held open for the lifetime of the lock and removed when it is disposed (or the process ends).
/// </summary>
public sealed class InUseLock : IDisposable
{
    public const string FilePrefix = ".inuse-";

    private readonly FileStream _file;

    private InUseLock(FileStream file) => _file = file;

    /// <summary>Takes the lock on <paramref name="versionDir"/>, or returns null when the file cannot be created.</summary>
    public static InUseLock? TryAcquire(string versionDir)
    {
        try
        {
            var path = Path.Combine(versionDir, FilePrefix + Environment.ProcessId);
            return new InUseLock(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete, 1, FileOptions.DeleteOnClose));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Dispose() => _file.Dispose();
}
