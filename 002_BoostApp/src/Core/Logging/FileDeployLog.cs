using System.IO;
using System.Text;
using Boost.Deployment;

namespace Boost.App.Core.Logging;

/// <summary>
/// The startup and session log: one line per message, <c>yyyy-MM-dd HH:mm:ss.fff LEVEL message</c>,
/// appended to a file that other Boost processes may be writing too. A line that cannot be written
/// (the share is unreachable) is dropped rather than stopping the application.
/// </summary>
public sealed class FileDeployLog : IDeployLog
{
    private readonly string _path;
    private readonly object _lock = new();

    public FileDeployLog(string path) => _path = path;

    public void Info(string message) => Write("INFO ", message);

    public void Warn(string message) => Write("WARN ", message);

    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
