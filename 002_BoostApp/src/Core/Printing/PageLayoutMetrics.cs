/*
 * Immutable bundle of the vertical measurements used to lay out one printed page. It holds fixed
 * heights for body, parameters, title, headings, row and footnote, plus a function that measures a
 * given PrintParagraph. Each explicit property only re-exposes its positional parameter, so a
 * `with` expression can replace any single value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Boost.App.Core.Printing;

/// <summary>Computed heights for one printed page</summary>
public sealed record PageLayoutMetrics( double BodyHeight, double ParametersHeight, double TitleHeight, double HeadingsHeight, double RowHeight, double FootnoteHeight, Func<PrintParagraph, double> ParagraphHeight ) {
    public double BodyHeight {
        get;
        init;
    } = BodyHeight;

    public double ParametersHeight {
        get;
        init;
    } = ParametersHeight;

    public double TitleHeight {
        get;
        init;
    } = TitleHeight;

    public double HeadingsHeight {
        get;
        init;
    } = HeadingsHeight;

    public double RowHeight {
        get;
        init;
    } = RowHeight;

    public double FootnoteHeight {
        get;
        init;
    } = FootnoteHeight;

    public Func<PrintParagraph, double> ParagraphHeight {
        get;
        init;
    } = ParagraphHeight;
}
