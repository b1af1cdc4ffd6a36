using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Boost.App.Documentation.Content;

/// <summary>
/// Holds the documentation bundle: the folder modules, their articles in card order and lookup by
/// site path, plus the context-sensitive help keys.
/// </summary>
public sealed class DocsLibrary
{
    private const string ManifestFileName = "docs.yml";
    private const string HelpLinksFileName = "help-links.yml";

    private readonly Dictionary<string, DocsArticle> _articlesByPath;
    private readonly IReadOnlyDictionary<string, string> _helpLinks;

    private DocsLibrary(
        string rootPath,
        IReadOnlyList<DocsModule> modules,
        Dictionary<string, DocsArticle> articlesByPath,
        IReadOnlyDictionary<string, string> helpLinks)
    {
        RootPath = rootPath;
        Modules = modules;
        _articlesByPath = articlesByPath;
        _helpLinks = helpLinks;
    }

    /// <summary>The on-disk root of the bundle.</summary>
    public string RootPath { get; }

    /// <summary>The bundle's folder modules, in the order the manifest lists them.</summary>
    public IReadOnlyList<DocsModule> Modules { get; }

    /// <summary>Reads the bundle at <paramref name="bundleRoot"/> (a folder that holds <c>docs.yml</c>).</summary>
    public static DocsLibrary Load(string bundleRoot)
    {
        string manifestPath = Path.Combine(bundleRoot, ManifestFileName);
        if (!File.Exists(manifestPath))
            throw new FileNotFoundException("docs.yml was not found.", manifestPath);

        IDeserializer deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
        ManifestFile? manifest = deserializer.Deserialize<ManifestFile>(File.ReadAllText(manifestPath));

        // Lookups ignore case, so "Help2/Builder.md" finds "help2/builder.md".
        Dictionary<string, DocsArticle> byPath = new(StringComparer.OrdinalIgnoreCase);
        List<DocsModule> modules = [];
        // A null manifest or module list loads as an empty library.
        foreach (ManifestModule entry in manifest?.Modules ?? [])
        {
            string folder = entry.Folder ?? string.Empty;
            List<DocsArticle> articles = LoadModuleArticles(bundleRoot, folder);
            foreach (DocsArticle article in articles)
                byPath[article.Path] = article;

            modules.Add(new DocsModule(
                folder,
                entry.Title ?? folder,
                [.. articles
                    .OrderBy(a => a.Order is null ? 1 : 0)
                    .ThenBy(a => a.Order ?? 0)
                    .ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)]));
        }

        return new DocsLibrary(bundleRoot, modules, byPath, LoadHelpLinks(bundleRoot));
    }

    /// <summary>Finds an article by its site-style path (e.g. <c>help2/builder.md</c>); backslashes are treated as separators.</summary>
    public DocsArticle? FindArticle(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Unescaping runs before normalizing, so "%2E%2E" or "%5C" is caught as ".." or a
        // backslash.
        string? normalized = Normalize(Uri.UnescapeDataString(path));
        return normalized is null ? null : _articlesByPath.GetValueOrDefault(normalized);
    }

    /// <summary>Lower-cases nothing; collapses backslashes, absolute prefixes and "." segments and forbids ".." walking out.</summary>
    private static string? Normalize(string path)
    {
        List<string> segments = [];
        foreach (string raw in path.Replace('\\', '/').Split('/'))
        {
            if (raw.Length == 0 || raw == ".") continue;
            // Any segment starting with '.' fails the whole lookup rather than being skipped, so
            // "a/../b.md" gives null and not "a/b.md".
            if (raw.StartsWith('.')) return null; // no ".." or hidden segments anywhere in the path
            segments.Add(raw);
        }
        return segments.Count == 0 ? null : string.Join('/', segments);
    }

    /// <summary>Resolves a context-help key (e.g. <c>tools.table-split</c>) to its target article and section.</summary>
    public DocsTarget? ResolveHelpKey(string? key)
    {
        if (key is null || !_helpLinks.TryGetValue(key, out string? target))
            return null;

        // Only the first '#' splits; "a.md#" gives an empty anchor, which becomes null.
        int hash = target.IndexOf('#');
        string path = hash < 0 ? target : target[..hash];
        string? anchor = hash < 0 ? null : target[(hash + 1)..];
        DocsArticle? article = FindArticle(path);
        // A key whose article is missing resolves to null rather than a target without an article.
        return article is null ? null : new DocsTarget(article.Path, string.IsNullOrEmpty(anchor) ? null : anchor);
    }

    /// <summary>Loads the markdown articles of one folder module, sorted later by the caller.</summary>
    private static List<DocsArticle> LoadModuleArticles(string bundleRoot, string folder)
    {
        List<DocsArticle> articles = [];
        // The raw manifest folder is screened first so a folder like "../x" never reaches
        // Path.Combine; the second check below repeats this on each file's path relative to the
        // bundle root.
        if (HasDotSegment(folder.Replace('\\', '/'))) return articles;

        string folderPath = Path.Combine(bundleRoot, folder);
        // An empty folder would combine to the bundle root itself and pull in every article, so it
        // yields an empty module instead.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folderPath)) return articles;

        foreach (string file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            if (!string.Equals(Path.GetExtension(file), ".md", StringComparison.OrdinalIgnoreCase)) continue;
            // Paths are relative to the bundle root, not the module folder, so they keep the
            // folder prefix that FindArticle expects.
            string relative = Path.GetRelativePath(bundleRoot, file).Replace('\\', '/');
            if (HasDotSegment(relative)) continue;

            string markdown = File.ReadAllText(file);
            ParsedArticle parsed = DocsMarkdown.ParseArticle(markdown);
            // A blank front-matter title falls back to the file name without ".md".
            string title = string.IsNullOrWhiteSpace(parsed.Title) ? Path.GetFileNameWithoutExtension(file) : parsed.Title;
            articles.Add(new DocsArticle(relative, title, parsed.Order, folder, parsed.Headings, markdown));
        }
        return articles;
    }

    private static bool HasDotSegment(string relativePath)
        => relativePath.Split('/').Any(segment => segment.StartsWith('.'));

    private static Dictionary<string, string> LoadHelpLinks(string bundleRoot)
    {
        string helpLinksPath = Path.Combine(bundleRoot, HelpLinksFileName);
        if (!File.Exists(helpLinksPath)) return [];
        try
        {
            // Unlike the manifest, unknown shapes here throw YamlException, which is caught below;
            // the manifest's errors propagate to the caller.
            IDeserializer deserializer = new DeserializerBuilder().Build();
            return deserializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(helpLinksPath)) ?? [];
        }
        catch (YamlException)
        {
            return []; // no context help rather than a broken reader
        }
    }

    private sealed class ManifestFile
    {
        [YamlMember(Alias = "modules")] public List<ManifestModule>? Modules { get; set; }
    }

    private sealed class ManifestModule
    {
        [YamlMember(Alias = "folder")] public string? Folder { get; set; }
        [YamlMember(Alias = "title")] public string? Title { get; set; }
    }
}
