/*
 * Holds one search hit: the article, an anchor, optional heading text and a snippet.
 */
namespace Boost.App.Documentation.Content;

public sealed record DocsSearchResult(string ArticlePath, string ArticleTitle, string Anchor, string? HeadingText, string Snippet);
