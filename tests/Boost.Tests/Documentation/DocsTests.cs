using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Boost.App.Documentation;
using Boost.App.Documentation.Content;

namespace Boost.Tests.Documentation;

public class DocsTests
{
    /// <summary>Writes a docs bundle folder: docs.yml, help-links.yml and the given pages.</summary>
    private static void WriteBundle(string root, params (string Path, string Text)[] pages)
    {
        // The manifest lists a dot-named module, and help-links maps one key to a page that does
        // not exist.
        File.WriteAllText(Path.Combine(root, "docs.yml"), "modules:\n  - folder: reports\n    title: Reports\n  - folder: start\n    title: Getting Started\n  - folder: .hidden\n    title: Hidden\n");
        File.WriteAllText(Path.Combine(root, "help-links.yml"), "gp.filters: reports/gp.md#filters\nmissing: reports/none.md\n");
        foreach (var (path, text) in pages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), text);
        }
    }

    /// <summary>
    /// Covers front matter, a page under a dot folder, a page with no heading, and a page in the
    /// dot-named module.
    /// </summary>
    private static readonly (string, string)[] Pages =
    [
        ("reports/gp.md", "---\ntitle: GP Comparison\norder: 2\n---\n# Ignored\n\nCompare gross profit across stores.\n\n## Filters\n\nPick stores and a margin band to filter the rows.\n"),
        ("reports/quotes.md", "# Quote Conversion\n\nHow many quotes became jobs.\n\n## Margin\n\nThe converted margin per rep.\n"),
        ("reports/.draft/secret.md", "# Secret\n"),
        ("start/intro.md", "Just text, no heading.\n"),
        (".hidden/h.md", "# Hidden\n"),
    ];

    [Fact]
    public void Library_KeepsManifestOrder_BlocksDotSegments_AndResolvesHelpKeys()
    {
        using var temp = new TempDir();
        WriteBundle(temp.Path, Pages);
        var library = DocsLibrary.Load(temp.Path);

        // Modules keep manifest order. The dot-named module is still listed, but none of its pages
        // load.
        Assert.Equal(["reports", "start", ".hidden"], library.Modules.Select(m => m.Folder));
        // The page under .draft is left out of the module's articles.
        Assert.Equal(["reports/gp.md", "reports/quotes.md"], library.Modules[0].Articles.Select(a => a.Path));
        // With no front-matter title and no heading, the file name without its extension becomes
        // the title.
        Assert.Equal("intro", Assert.Single(library.Modules[1].Articles).Title);
        Assert.Empty(library.Modules[2].Articles);
        // Dot segments and parent references are refused, while lookup ignores case.
        Assert.Null(library.FindArticle("reports/.draft/secret.md"));
        Assert.Null(library.FindArticle("start/../reports/gp.md"));
        Assert.NotNull(library.FindArticle("REPORTS/GP.md"));

        // A help key splits into page and fragment. A key whose page is absent resolves to null,
        // like an unknown key.
        Assert.Equal(new DocsTarget("reports/gp.md", "filters"), library.ResolveHelpKey("gp.filters"));
        Assert.Null(library.ResolveHelpKey("missing"));
        Assert.Null(library.ResolveHelpKey("unknown"));
    }

    [Fact]
    public void Markdown_TitleComesFromFrontMatterThenTheFirstHeading()
    {
        // A front-matter title wins over the first heading.
        Assert.Equal(("GP Comparison", (int?)2), (DocsMarkdown.ParseArticle(Pages[0].Item2).Title, DocsMarkdown.ParseArticle(Pages[0].Item2).Order));
        // A blank title falls back to the heading, a non-numeric order becomes null, and inline
        // markup is stripped from titles, headings and anchors.
        var parsed = DocsMarkdown.ParseArticle("---\ntitle: \" \"\norder: first\n---\n# Using *fast* mode\n\n## Step `one`\n");
        Assert.Equal(("Using fast mode", (int?)null), (parsed.Title, parsed.Order));
        Assert.Equal(new DocsHeading(2, "Step one", "step-one"), parsed.Headings[1]);
        Assert.Null(DocsMarkdown.ParseArticle("plain").Title);
        // Front matter that cannot be parsed is ignored instead of failing the page.
        Assert.Equal("Broken", DocsMarkdown.ParseArticle("---\n: [\n---\n# Broken\n").Title);
    }

    [Fact]
    public void SearchIndex_RanksTitleOverHeadingOverBody_AndCutsSnippets()
    {
        using var temp = new TempDir();
        // The match sits deep inside a long body, so the snippet must be cut on both sides.
        WriteBundle(temp.Path, [.. Pages, ("start/long.md", "# Long\n\n" + string.Join(" ", Enumerable.Repeat("filler", 40)) + " margin appears here " + string.Join(" ", Enumerable.Repeat("tail", 40)) + "\n")]);
        var index = new DocsSearchIndex(DocsLibrary.Load(temp.Path));

        var results = index.Search("margin");
        // A heading match ranks ahead of body-only matches.
        Assert.Equal(["reports/quotes.md", "reports/gp.md", "start/long.md"], results.Select(r => r.ArticlePath));
        Assert.Equal(("Margin", "margin"), (results[0].HeadingText, results[0].Anchor));
        var snippet = results[2].Snippet;
        Assert.StartsWith("...", snippet);
        Assert.EndsWith("...", snippet);
        Assert.Contains("margin appears here", snippet);

        // A title match carries no heading.
        var title = Assert.Single(index.Search("quote conversion"));
        Assert.Null(title.HeadingText);
        // Every term must match, and a blank query returns nothing.
        Assert.Empty(index.Search("margin nowhere"));
        Assert.Empty(index.Search("   "));
    }

    [Fact]
    public void ResourceResolver_RefusesPathsOutsideTheBundle()
    {
        using var temp = new TempDir();
        var bundle = Directory.CreateDirectory(Path.Combine(temp.Path, "bundle")).FullName;
        // The sibling folder shares the bundle's name as a prefix, so a plain string prefix check
        // would wrongly accept it.
        Directory.CreateDirectory(Path.Combine(temp.Path, "bundle2"));
        File.WriteAllText(Path.Combine(bundle, "logo.png"), "png");
        File.WriteAllText(Path.Combine(temp.Path, "bundle2", "x.png"), "png");
        File.WriteAllText(Path.Combine(bundle, ".secret.png"), "png");

        Assert.True(DocsResourceResolver.TryResolveFile(bundle, "/logo.png", out var full));
        Assert.Equal(Path.Combine(bundle, "logo.png"), full);
        // Refused: parent steps, plain or percent-encoded, encoded backslashes, dot files, a
        // leading double slash and missing files.
        foreach (var bad in new[] { "/../bundle2/x.png", "/%2e%2e/bundle2/x.png", "/.secret.png", "/..%5cbundle2%5cx.png", "//etc/passwd", "/missing.png" })
            Assert.False(DocsResourceResolver.TryResolveFile(bundle, bad, out _), bad);
        // Content type follows the extension whatever its case.
        Assert.Equal("image/png", DocsResourceResolver.GetContentType("a/B.PNG"));
    }

    [Fact]
    public void Renderer_WritesAPageWithTheEmbeddedStylesheet()
    {
        // Angle brackets in the title must come out escaped.
        var article = new DocsArticle("reports/gp.md", "GP <Comparison>", null, "reports", [], "# GP\n\n![Demo](https://www.youtube.com/watch?v=dQw4w9WgXcQ)\n");
        var html = DocsRenderer.RenderArticle(article, "14/12/2026");
        Assert.Contains("<title>GP &lt;Comparison&gt;</title>", html);
        Assert.Contains(".module-title", html);
        Assert.Contains("Content-Security-Policy", html);
        // Watch links become embeds on the nocookie host.
        Assert.Contains("https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ", html);
        Assert.Contains("Printed: 14/12/2026", html);
    }

    [Fact]
    public void ExternalLinks_OnlyWebAndMailOpenOutside()
    {
        // Spaces are percent-encoded. Only web and mail schemes pass, so file, script and relative
        // links stay inside.
        Assert.True(DocsExternalLink.TryGetLaunchTarget("https://example.com/a b", out var target));
        Assert.Equal("https://example.com/a%20b", target);
        Assert.True(DocsExternalLink.TryGetLaunchTarget("mailto:help@example.com", out _));
        Assert.False(DocsExternalLink.TryGetLaunchTarget("file:///C:/Windows/notepad.exe", out _));
        Assert.False(DocsExternalLink.TryGetLaunchTarget("javascript:alert(1)", out _));
        Assert.False(DocsExternalLink.TryGetLaunchTarget("/relative", out _));
    }

    private static byte[] Zip(params (string Path, string Text)[] files)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after disposing the archive, which writes the central
        // directory that ToArray needs.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (path, text) in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                writer.Write(text);
            }
        return stream.ToArray();
    }

    [Fact]
    public async Task Cache_DownloadsChecksSwapsAndKeepsTheCurrentOnABrokenOrTimedOutDownload()
    {
        using var temp = new TempDir();
        var zips = new Dictionary<string, byte[]>
        {
            ["/v1.zip"] = Zip(("docs.yml", "modules: []\n"), ("a.md", "# One\n")),
            ["/v2.zip"] = Zip(("docs.yml", "modules: []\n"), ("a.md", "# Two\n")),
            ["/bad.zip"] = Zip(("readme.txt", "no manifest")),
        };
        string Sha(string key) => Convert.ToHexString(SHA256.HashData(zips[key]));
        // Later steps rewrite this reply with Replace to point at other zips and hashes between
        // checks.
        var latest = """{"success":true,"data":{"version":"1.0","downloadUrl":"http://localhost/v1.zip","sha256":"SHA"}}""".Replace("SHA", Sha("/v1.zip"));
        var handler = new FakeHttpHandler((request, _) => request.RequestUri!.AbsolutePath == "/api/docs.latest"
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(latest) }
            : zips.TryGetValue(request.RequestUri.AbsolutePath, out var zip) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) }
            : throw new TaskCanceledException("The download timed out."));
        var api = new DocsApiClient(new HttpClient(handler), "http://localhost/api/", () => "tok");
        var cache = new DocsCache(Path.Combine(temp.Path, "Docs"), api, new HttpClient(handler));
        var session = new DocsSessionCheck(cache);

        Assert.Null(cache.CurrentBundlePath);
        Assert.Equal(DocsRefreshResult.Updated, await session.CheckAsync(DocsCheckReason.WindowOpened));
        // The token from the callback goes out as a Bearer header.
        Assert.Equal("Bearer tok", handler.Requests[0].Request.Headers.Authorization!.ToString());
        var first = cache.CurrentBundlePath!;
        Assert.Contains("# One", File.ReadAllText(Path.Combine(first, "a.md")));

        Assert.Equal(DocsRefreshResult.UpToDate, await session.CheckAsync(DocsCheckReason.UserRetry));
        var requests = handler.Requests.Count;
        // A second WindowOpened check in the same session sends no request.
        Assert.Equal(DocsRefreshResult.UpToDate, await session.CheckAsync(DocsCheckReason.WindowOpened));
        Assert.Equal(requests, handler.Requests.Count);

        // A zip without docs.yml, a timed-out download and a hash mismatch each give Unavailable
        // and keep the current bundle.
        latest = latest.Replace("1.0", "1.1").Replace("v1.zip", "bad.zip").Replace(Sha("/v1.zip"), Sha("/bad.zip"));
        Assert.Equal(DocsRefreshResult.Unavailable, await session.CheckAsync(DocsCheckReason.UserRetry));
        latest = latest.Replace("bad.zip", "slow.zip");
        Assert.Equal(DocsRefreshResult.Unavailable, await session.CheckAsync(DocsCheckReason.UserRetry));
        latest = latest.Replace("slow.zip", "v2.zip");
        Assert.Equal(DocsRefreshResult.Unavailable, await session.CheckAsync(DocsCheckReason.UserRetry));
        Assert.Equal(first, cache.CurrentBundlePath);

        latest = latest.Replace("1.1", "2.0").Replace(Sha("/bad.zip"), Sha("/v2.zip"));
        // A new session lets a WindowOpened check reach the server again.
        session.BeginSession();
        Assert.Equal(DocsRefreshResult.Updated, await session.CheckAsync(DocsCheckReason.WindowOpened));
        var second = cache.CurrentBundlePath!;
        Assert.NotEqual(first, second);
        Assert.Contains("# Two", File.ReadAllText(Path.Combine(second, "a.md")));
        // A swap leaves the previous bundle folder on disk.
        Assert.True(Directory.Exists(first));

        // Only the current path can be invalidated; a stale path gives false.
        Assert.False(await cache.InvalidateCurrentAsync(first, CancellationToken.None));
        Assert.True(await cache.InvalidateCurrentAsync(second, CancellationToken.None));
        Assert.Null(cache.CurrentBundlePath);
    }
}
