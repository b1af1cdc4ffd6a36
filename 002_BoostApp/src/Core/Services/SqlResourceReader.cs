using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Boost.App.Core.Services;

/// <summary>Reads SQL scripts embedded in this assembly and splits them into the batches SQL Server runs.</summary>
public static class SqlResourceReader
{
  /// <summary>A batch separator: a line holding only GO (any case), optionally followed by a comment.</summary>
  private static readonly Regex GoLine = new(@"^[ \t]*GO[ \t]*(?:--.*)?\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

  public static async Task<string> ReadSqlResourceAsync(string resourceName)
  {
    await using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
        ?? throw new InvalidOperationException($"Embedded SQL resource '{resourceName}' not found.");
    using var reader = new StreamReader(stream);
    return await reader.ReadToEndAsync();
  }

  /// <summary>The script's batches in order, trimmed; empty ones are dropped.</summary>
  public static Task<List<string>> SplitSqlBatches(string script) =>
    Task.FromResult(GoLine.Split(script)
        .Select(part => part.Trim())
        .Where(part => part.Length > 0)
        .ToList());
}
