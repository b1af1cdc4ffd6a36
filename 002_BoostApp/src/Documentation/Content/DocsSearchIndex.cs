using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Markdig.Extensions.Yaml;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Boost.App.Documentation.Content;

/// <summary>
/// The in-memory, full-text index behind the docs search box. Built from
/// <see cref="DocsLibrary"/>: every article is sectioned on its H2/H3 headings,
/// and <see cref="Search"/> scans the sections linearly.
///
/// A query is one pass, scoring every section in the library with no index structure
/// to maintain and no allocation beyond the result.
/// </summary>
public sealed class DocsSearchIndex
{
    /// <summary>The window, in characters, of text shown around the first term matched in a hit.</summary>
    private const int SnippetLength = 120;

    private readonly List<ArticleEntry> _articles = new();

    /// <summary>A <paramref name="library"/> worth of searchable text. Sections chunk each article.</summary>
    public DocsSearchIndex(DocsLibrary library)
    {
        // Articles keep library order (module, then article), which is the order hits are visited
        // in before sorting.
        foreach (var article in library.Modules.SelectMany(m => m.Articles))
            _articles.Add(new ArticleEntry(article, BuildSections(article.Markdown)));
    }

    /// <summary>
    /// The best-matching sections for <paramref name="query"/>, at most
    /// <paramref name="max"/> of them. Every whitespace-separated term must match
    /// somewhere in the section — article title, heading or body — for it to qualify;
    /// section headings and titles outweigh body text.
    /// </summary>
    public IReadOnlyList<DocsSearchResult> Search(string query, int max = 30)
    {
        // A null separator array splits on any whitespace; RemoveEmptyEntries drops the blanks
        // that runs of spaces would leave, so "  a   b " gives two terms.
        var terms = (query ?? string.Empty).Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        // An all-blank query or a non-positive max returns an empty result without scanning any
        // section.
        if (terms.Length == 0 || max <= 0)
            return Array.Empty<DocsSearchResult>();

        var hits = new List<Hit>();
        foreach (var entry in _articles)
        {
            // Each article contributes at most one hit, its best section, so a long article can't
            // crowd the results with several of its own sections.
            Hit? best = null;
            for (var i = 0; i < entry.Sections.Count; i++)
            {
                var section = entry.Sections[i];
                var score = Score(entry.Article.Title, section, terms, out var titleOnly);
                // Strictly greater keeps the earliest section on a tie, so a title-only match
                // lands on section 0, the intro.
                if (score > 0 && (best is null || score > best.Score))
                    best = new Hit(entry, section, score, titleOnly);
            }
            if (best is not null) hits.Add(best);
        }

        // Equal scores fall back to a case-insensitive title order, which keeps the result order
        // stable between identical queries.
        return hits
            .OrderByDescending(h => h.Score)
            .ThenBy(h => h.Entry.Article.Title, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .Select(h => ToResult(h, terms))
            .ToList();
    }

    /// <summary>
    /// Scores one section against the query terms. Every term must match somewhere in
    /// the section (its article's title, or the section's own heading and body); a term
    /// matching the title or heading is worth more than one matching the body.
    ///
    /// A <paramref name="titleOnly"/> result means the terms hit the article's title but
    /// neither the section's heading nor its body, so the section itself isn't relevant
    /// per se; the caller falls back to the first section's intro.
    /// </summary>
    private static int Score(
        string title, Section section, string[] terms, out bool titleOnly)
    {
        var score = 0;
        var inHeadingOrBody = false;
        titleOnly = false;
        foreach (var term in terms)
        {
            var inTitle = Contains(title, term);
            var inHeading = section.Heading is not null && Contains(section.Heading, term);
            var inBody = Contains(section.Body, term);
            if (!inTitle && !inHeading && !inBody) return 0; // every term must appear somewhere

            // Weights add up per term: a term in title, heading and body scores 3+2+1 = 6, so two
            // terms can reach 12.
            score += (inTitle ? 3 : 0) + (inHeading ? 2 : 0) + (inBody ? 1 : 0);
            inHeadingOrBody |= inHeading || inBody;
        }
        // A title match on every term still scores the same in every section; this flag records
        // that no term was found in the section itself.
        titleOnly = !inHeadingOrBody;
        return score;
    }

    private static DocsSearchResult ToResult(Hit hit, string[] terms)
    {
        var article = hit.Entry.Article;
        // When only the title matched, the hit carries no anchor or heading, and the snippet comes
        // from the opening section.
        if (hit.TitleOnly)
        {
            // The article's title is what matched; the section that scored best is just
            // its first. Point at (and excerpt) the article's intro instead.
            return new DocsSearchResult(
                article.Path,
                article.Title,
                Anchor: null,
                HeadingText: null,
                MakeSnippet(hit.Entry.Sections[0].Body, terms));
        }
        return new DocsSearchResult(
            article.Path,
            article.Title,
            hit.Section.Anchor,
            hit.Section.Heading,
            MakeSnippet(hit.Section.Body, terms));
    }

    private static bool Contains(string text, string term) =>
        text.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A window of <see cref="SnippetLength"/> characters from the first term found in
    /// <paramref name="body"/>, falling back to its opening when none is.
    /// </summary>
    private static string MakeSnippet(string body, string[] terms)
    {
        // Bodies of at most 120 characters are returned whole, with no ellipsis.
        if (body.Length <= SnippetLength) return body;

        var first = -1;
        foreach (var term in terms)
        {
            var index = body.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            // The earliest position over all terms wins, not the first term's position.
            if (index >= 0 && (first < 0 || index < first)) first = index;
        }
        if (first < 0) return body[..SnippetLength].TrimEnd() + "...";

        // The window starts up to 60 characters before the match. For a 500-character body with a
        // match at 480, start is 420, end is clamped to 500, and start is then pulled back to 380
        // so the window stays 120 long.
        var start = Math.Max(0, first - 60);
        var end = Math.Min(body.Length, start + SnippetLength);
        start = Math.Max(0, end - SnippetLength);
        var text = body[start..end].Trim();
        // Ellipses mark only the sides that were actually cut off.
        return (start > 0 ? "..." : string.Empty) + text + (end < body.Length ? "..." : string.Empty);
    }

    /// <summary>
    /// Splits an article's Markdown into one section per H2 or H3 heading;
    /// text before the first heading, including the intro, is the opening section.
    /// Bodies are plain text.
    /// </summary>
    private static List<Section> BuildSections(string markdown)
    {
        var pipeline = DocsMarkdown.Pipeline;
        var document = Markdig.Markdown.Parse(markdown, pipeline);

        var sections = new List<Section>();
        string? heading = null;
        string? anchor = null;
        var body = new StringBuilder();

        void Flush()
        {
            // Every flush adds a section, even one with an empty body, so the opening section
            // always exists and is index 0, which the title-only path in ToResult depends on.
            sections.Add(new Section(heading, anchor, Collapse(body.ToString())));
            body.Clear();
        }

        foreach (var block in document)
        {
            // Skip frontmatter YAML.
            if (block is YamlFrontMatterBlock) continue;

            var text = PlainText(markdown, block);
            // H1 and H4+ headings are not section breaks; their text is appended to the current
            // body.
            if (block is HeadingBlock { Level: >= 2 and <= 3 } h)
            {
                Flush();
                heading = Collapse(text);
                var attrs = h.GetAttributes();
                // The anchor is whatever id the pipeline's attributes assigned; it stays null if
                // none was set.
                anchor = attrs.Id;
            }
            else
            {
                body.Append(text).Append(' ');
            }
        }
        // The final flush stores the last heading's text, which no later heading would otherwise
        // trigger.
        Flush();
        return sections;
    }

    /// <summary>The plain text of one block, as rendered by Markdig's <c>ToPlainText</c>.</summary>
    private static string PlainText(string markdown, Block block)
    {
        var span = block.Span;
        if (span.IsEmpty) return string.Empty;
        // Clamp before slicing: a block's span can poke past the buffer it was parsed from.
        var end = Math.Min(span.End, markdown.Length - 1);
        // The slice covers Start..End inclusive, hence the +1 in the length.
        return Markdig.Markdown.ToPlainText(markdown.Substring(span.Start, end - span.Start + 1), DocsMarkdown.Pipeline);
    }

    /// <summary>Collapses runs of whitespace (including newlines) into single spaces.</summary>
    private static string Collapse(string text) =>
        Regex.Replace(text, @"\s+", " ").Trim();

    /// <summary>One article chunked into its searchable text sections.</summary>
    private sealed record ArticleEntry(DocsArticle Article, List<Section> Sections);

    /// <summary>
    /// One searchable text chunk: everything an article's markdown
    /// says between one heading and the next (or, for the opening chunk, the article's
    /// intro before its first heading — so <see cref="Heading"/> and
    /// <see cref="Anchor"/> are then both <c>null</c>).
    /// </summary>
    private sealed record Section(string? Heading, string? Anchor, string Body);

    /// <summary>The highest-scoring <see cref="Section"/> of one matching <see cref="ArticleEntry"/>.</summary>
    private sealed record Hit(ArticleEntry Entry, Section Section, int Score, bool TitleOnly);
}
