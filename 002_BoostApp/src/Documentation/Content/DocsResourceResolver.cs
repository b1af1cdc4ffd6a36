/*
 * Maps a request URL path to an existing file under a bundle root folder, and picks a content type
 * from a file's extension. TryResolveFile decodes the path and rejects unsafe forms before
 * touching the file system. It then resolves the full path and accepts it only when it stays under
 * the root and the file exists. On any rejection fullPath is empty.
 */
using System.IO;
namespace Boost.App.Documentation.Content;
public static class DocsResourceResolver
{
    public static bool TryResolveFile(string bundleRoot, string urlPath, out string fullPath)
    {
        fullPath = string.Empty;
        var relative = Uri.UnescapeDataString(urlPath ?? string.Empty);
        if (relative.Contains('\\') || relative.Contains(':') || relative.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return false;
        if (relative.StartsWith('/'))
            relative = relative[1..];
        if (relative.Length == 0 || (relative.StartsWith('/')) || Path.IsPathRooted(relative))
            return false;
        // Any segment starting with a dot is refused, which covers both '..' steps and hidden
        // names.
        foreach (var segment in relative.Split('/'))
            if (segment.StartsWith('.'))
                return false;

        string root;
        string combined;
        try
        {
            // The trailing separator stops a sibling folder such as 'docs2' from passing the
            // prefix check for 'docs'.
            root = Path.GetFullPath(bundleRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(combined))
            return false;
        fullPath = combined;
        return true;
    }

    public static string GetContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".webp" => "image/webp",
        ".css" => "text/css; charset=utf-8",
        _ => "application/octet-stream"
    };
}
