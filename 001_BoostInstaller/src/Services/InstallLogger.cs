/*
 * Collects timestamped log entries in memory, raises EntryAdded for each one, and can dump them
 * all to a text file. Every level helper goes through Log, and the list is locked so entries can
 * be added from any thread.
 */
using System.IO;
using System.Text;

namespace Boost.Installer.Services;

public class LogEntry
{
    public DateTime Timestamp { get; init; }
    public LogLevel Level { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Produces a line such as "14:05:09  Copying files" with two spaces; the level is not written,
    /// so saved logs lose it.
    /// </summary>
    public string Format() => $"{Timestamp:HH:mm:ss}  {Message}";
}

public class InstallLogger
{
    private readonly List<LogEntry> _entries = [];
    private readonly object _lock = new();

    public event Action<LogEntry>? EntryAdded;

    public void Log(LogLevel level, string message)
    {
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message
        };

        // The lock covers only the list add; EntryAdded runs afterwards on the thread that called
        // Log.
        lock (_lock) _entries.Add(entry);
        EntryAdded?.Invoke(entry);
    }

    public void Info(string message) => Log(LogLevel.Info, message);
    public void Success(string message) => Log(LogLevel.Success, message);
    public void Warn(string message) => Log(LogLevel.Warning, message);
    public void Error(string message) => Log(LogLevel.Error, message);
    public void Detail(string message) => Log(LogLevel.Detail, message);

    /// <summary>
    /// The entries are copied under the lock, and the file is overwritten with a header line, 60
    /// dashes, and one formatted line per entry.
    /// </summary>
    public void WriteToFile(string filePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Boost Installer Log - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(new string('-', 60));

        lock (_lock)
        {
            foreach (var entry in _entries)
                sb.AppendLine(entry.Format());
        }

        File.WriteAllText(filePath, sb.ToString());
    }
}
