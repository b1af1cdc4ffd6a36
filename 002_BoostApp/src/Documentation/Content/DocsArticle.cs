using System.Collections.Generic;
using Markdig;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Boost.App.Documentation.Content;

/// <summary>
/// One heading with an explicit <c>{#anchor}</c> on an article — a jump target inside the card.
/// </summary>
public sealed record DocsHeading(int Level, string Text, string Anchor);

/// <summary>
/// Title and heading structure read off article markdown with the shared Markdig pipeline.
/// </summary>
public sealed record ParsedArticle(string? Title, int? Order, IReadOnlyList<DocsHeading> Headings);

/// <summary>
/// One article file, as the library knows it.
/// </summary>
public sealed record DocsArticle(
    string Path,
    string Title,
    int? Order,
    string ModuleFolder,
    IReadOnlyList<DocsHeading> Headings,
    string Markdown);

/// <summary>
/// One folder module of the documentation bundle, in the card order its articles come in.
/// </summary>
public sealed record DocsModule(string Folder, string Title, IReadOnlyList<DocsArticle> Articles);

/// <summary>
/// Where a context-help key points: an article and an optional anchor inside it.
/// </summary>
public sealed record DocsTarget(string ArticlePath, string? Anchor);
