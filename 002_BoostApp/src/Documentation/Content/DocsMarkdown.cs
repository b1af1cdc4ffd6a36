/*
 * Parses article markdown with one shared Markdig pipeline and extracts a title, an optional order
 * and the heading list. ParseArticle parses once, reads YAML from the first front-matter block,
 * and collects every heading with its text and id attribute. The title is the front-matter "title"
 * when it is not blank, otherwise the text of the first level-1 heading.
 */
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Extensions.Yaml;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Boost.App.Documentation.Content;
public static class DocsMarkdown
{
    /// <summary>
    /// GitHub-style auto identifiers give each heading an id, which ParseArticle reads back as that
    /// heading's anchor.
    /// </summary>
    public static MarkdownPipeline Pipeline { get; } = new MarkdownPipelineBuilder()
        .UseYamlFrontMatter()
        .UseAutoIdentifiers(AutoIdentifierOptions.GitHub)
        .UsePipeTables()
        .UseAutoLinks()
        .UseTaskLists()
        .UseAlertBlocks(WriteCalloutLabel)
        .Build();

    private static void WriteCalloutLabel(HtmlRenderer renderer, Markdig.Helpers.StringSlice type)
    {
        var name = type.ToString();
        // Capitalizes the alert type, so "WARNING" becomes "Warning".
        renderer.Write("<p class=\"markdown-alert-title\">")
                .Write(char.ToUpperInvariant(name[0]) + name[1..].ToLowerInvariant())
                .WriteLine("</p>");
    }

    public static ParsedArticle ParseArticle(string markdown)
    {
        var document = Markdown.Parse(markdown, Pipeline);
        var frontMatter = ReadFrontMatter(document);
        var headings = document.Descendants<HeadingBlock>()
            .Select(h => new DocsHeading(h.Level, HeadingText(h), h.GetAttributes().Id ?? string.Empty))
            .ToList();
        var title = frontMatter.TryGetValue("title", out var value) && !string.IsNullOrWhiteSpace(value?.ToString())
            ? value.ToString()!
            : headings.FirstOrDefault(h => h.Level == 1)?.Text;
        int? order = null;
        // Order is set only when "order" parses as an int: "3" gives 3, and "first" leaves it
        // null.
        if (frontMatter.TryGetValue("order", out var rawOrder) && int.TryParse(rawOrder?.ToString(), out var parsedOrder))
            order = parsedOrder;
        return new(title, order, headings);
    }

    private static Dictionary<string, object?> ReadFrontMatter(MarkdownDocument document)
    {
        var block = document.Descendants<YamlFrontMatterBlock>().FirstOrDefault();
        if (block is null)
            return new();
        try
        {
            var yaml = block.Lines.ToString();
            var deserializer = new DeserializerBuilder().Build();
            return deserializer.Deserialize<Dictionary<string, object?>>(yaml) ?? new();
        }
        catch (Exception)
        {
            // Malformed front matter never fails an article: it renders with a fallback title
            // and no order.
            return new();
        }
    }

    /// <summary>
    /// Only literal text and inline code count, so formatting marks drop while the text inside them
    /// stays; "Use `split` now" yields "Use split now".
    /// </summary>
    private static string HeadingText(HeadingBlock heading) =>
        heading.Inline is null ? string.Empty : string.Concat(heading.Inline.Descendants().Select(i => i switch
        {
            LiteralInline literal => literal.Content.ToString(),
            CodeInline code => code.Content,
            _ => null
        }).Where(s => s is not null));
}
