using System.IO;
using System.Net;
using System.Text;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.Tables;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Boost.App.Documentation.Content;

public static class DocsRenderer
{
    public const string Host = "docs.boost.example";

    public const string ContentSecurityPolicy =
        $"default-src 'none'; img-src https://{Host} data:; style-src 'unsafe-inline'; " +
        "frame-src https://www.youtube-nocookie.com; script-src 'none'; base-uri 'none'; form-action 'none'";

    private const string AutolinkClass = "autolink";
    private static readonly System.Text.RegularExpressions.Regex VideoIdPattern = new("^[A-Za-z0-9_-]{11}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly Lazy<string> Css = new(LoadCss);
    private const string PrintMarginFont = "font: 9pt 'Segoe UI', sans-serif; color: #4B5563;";

    public static string RenderArticle(DocsArticle article, string printedDate)
    {
        var document = Markdown.Parse(article.Markdown, DocsMarkdown.Pipeline);
        MarkAutolinks(document);
        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        DocsMarkdown.Pipeline.Setup(renderer);
        renderer.ObjectRenderers.Replace<LinkInlineRenderer>(new VideoAwareLinkInlineRenderer());
        var sections = new SectionHeadingRenderer();
        renderer.ObjectRenderers.Replace<HeadingRenderer>(sections);
        renderer.Render(document);
        sections.CloseAllSections(renderer);
        writer.Flush();
        return Page(article.Title, writer.ToString(), printedDate);
    }

    // Wraps each top-level heading below the title level, and everything up to the next heading
    // of the same or a higher level, in a <section>. The title heading opens no section.
    private sealed class SectionHeadingRenderer : HeadingRenderer
    {
        private const int TitleLevel = 1;
        private readonly Stack<int> _openLevels = new();

        protected override void Write(HtmlRenderer renderer, HeadingBlock heading)
        {
            if (heading.Parent is MarkdownDocument)
            {
                CloseSections(renderer, heading.Level);
                if (heading.Level > TitleLevel)
                {
                    renderer.EnsureLine();
                    renderer.WriteLine("<section>");
                    _openLevels.Push(heading.Level);
                }
            }
            base.Write(renderer, heading);
        }

        public void CloseAllSections(HtmlRenderer renderer) => CloseSections(renderer, TitleLevel);

        private void CloseSections(HtmlRenderer renderer, int level)
        {
            while (_openLevels.TryPeek(out var open) && open >= level)
            {
                renderer.EnsureLine();
                renderer.WriteLine("</section>");
                _openLevels.Pop();
            }
        }
    }

    // Image links to a recognized YouTube video become an embed plus a plain watch link;
    // every other link passes through the base LinkInlineRenderer unchanged.
    private sealed class VideoAwareLinkInlineRenderer : LinkInlineRenderer
    {
        protected override void Write(HtmlRenderer renderer, LinkInline link)
        {
            var videoId = link.IsImage && link.Url is not null ? TryGetYouTubeId(link.Url) : null;
            if (videoId is null)
            {
                base.Write(renderer, link);
                return;
            }
            var id = Encode(videoId);
            renderer.Write("<div class=\"video\"><iframe src=\"https://www.youtube-nocookie.com/embed/")
                .Write(id)
                .Write("\" title=\"Video\" allowfullscreen></iframe></div>\n")
                .Write("<p class=\"video-link\"><a href=\"https://www.youtube.com/watch?v=")
                .Write(id)
                .Write("\">Watch on YouTube</a></p>");
        }
    }

    // Marks autolinks and links labelled with their own URL so they can be styled.
    private static void MarkAutolinks(MarkdownDocument document)
    {
        foreach (var link in document.Descendants<LinkInline>())
            if (!link.IsImage && (link.IsAutoLink || IsLabeledWithItsUrl(link)))
                link.GetAttributes().AddClass(AutolinkClass);
        foreach (var autolink in document.Descendants<AutolinkInline>())
            if (!autolink.IsEmail)
                autolink.GetAttributes().AddClass(AutolinkClass);
    }

    private static bool IsLabeledWithItsUrl(LinkInline link)
    {
        if (string.IsNullOrEmpty(link.Url))
            return false;
        var label = new StringBuilder();
        foreach (var child in link)
        {
            if (child is not LiteralInline literal)
                return false;
            label.Append(literal.Content);
        }
        return string.Equals(label.ToString().Trim(), link.Url, StringComparison.Ordinal);
    }

    private static string RelativeUrl(string path) =>
        string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    public static string RenderHome(DocsLibrary library, string printedDate)
    {
        var body = new StringBuilder();
        body.Append("<h1>Boost Documentation</h1>\n");
        foreach (var module in library.Modules)
        {
            body.Append("<h2 class=\"module-title\">").Append(Encode(module.Title)).Append("</h2>\n<ul>\n");
            foreach (var article in module.Articles)
                body.Append("<li><a href=\"").Append(Encode(RelativeUrl(article.Path))).Append("\">")
                    .Append(Encode(article.Title)).Append("</a></li>\n");
            body.Append("</ul>\n");
        }
        return Page("Boost Documentation", body.ToString(), printedDate);
    }

    public static string RenderNotFound(string path, string printedDate)
    {
        var body = new StringBuilder();
        body.Append("<h1>Article not found</h1>\n");
        body.Append("<p>This article may have been moved or renamed. Use the list on the left or search to find what you need.</p>\n");
        body.Append("<p class=\"muted\">").Append(Encode(path)).Append("</p>\n");
        body.Append("<p><a href=\"/\">Back to the documentation home page</a></p>\n");
        return Page("Article not found", body.ToString(), printedDate);
    }

    public static string? TryGetYouTubeId(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http"))
            return null;
        string? id = null;
        switch (uri.Host.ToLowerInvariant())
        {
            case "youtube.com" or "www.youtube.com":
                if (uri.AbsolutePath == "/watch")
                    id = QueryValue(uri.Query, "v");
                else if (uri.AbsolutePath.StartsWith("/embed/", StringComparison.Ordinal))
                    id = uri.AbsolutePath["/embed/".Length..];
                else if (uri.AbsolutePath.StartsWith("/shorts/", StringComparison.Ordinal))
                    id = uri.AbsolutePath["/shorts/".Length..];
                break;
            case "youtu.be":
                id = uri.AbsolutePath.TrimStart('/');
                break;
            case "www.youtube-nocookie.com":
                if (uri.AbsolutePath.StartsWith("/embed/", StringComparison.Ordinal))
                    id = uri.AbsolutePath["/embed/".Length..];
                break;
        }
        return id is not null && VideoIdPattern.IsMatch(id) ? id : null;
    }

    private static string? QueryValue(string query, string key)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = pair.IndexOf('=');
            if (index > 0 && pair[..index] == key)
                return pair[(index + 1)..];
        }
        return null;
    }

    private static string Encode(string text) => WebUtility.HtmlEncode(text);

    private static string Page(string title, string body, string printedDate) =>
        "<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"color-scheme\" content=\"light\">\n" +
        $"<meta http-equiv=\"Content-Security-Policy\" content=\"{ContentSecurityPolicy}\">\n" +
        $"<title>{Encode(title)}</title>\n<style>\n{Css.Value}{PrintMargins(title, printedDate)}</style>\n</head>\n<body>\n{body}</body>\n</html>\n";

    private static string PrintMargins(string title, string printedDate) =>
        "@media print {\n    @page {\n" +
        $"        @top-left {{ content: {CssString("Printed: " + printedDate)}; {PrintMarginFont} }}\n" +
        $"        @bottom-left {{ content: {CssString(title)}; {PrintMarginFont} }}\n" +
        "    }\n}\n";

    // Quotes, line breaks and '<' are written as CSS escapes so the text can neither leave the
    // string nor close the <style> element.
    internal static string CssString(string value)
    {
        var builder = new StringBuilder(value.Length + 2).Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '\\': builder.Append(@"\\"); break;
                case '"': builder.Append(@"\"""); break;
                case '\n': builder.Append(@"\A "); break;
                case '\r': builder.Append(@"\D "); break;
                case '<': builder.Append(@"\3C "); break;
                default: builder.Append(character); break;
            }
        }
        return builder.Append('"').ToString();
    }

    private static string LoadCss()
    {
        var assembly = typeof(DocsRenderer).Assembly;
        var name = assembly.GetManifestResourceNames().First(n => n.EndsWith("docs.css", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
