/*
 * Immutable record holding the positioned items of one printed page; the property just re-exposes
 * its constructor parameter.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media.TextFormatting;

namespace Boost.App.Core.Printing;

/// <summary>One finished page</summary>
public sealed record LaidOutPage( IReadOnlyList<PageItem> Items ) {
    public IReadOnlyList<PageItem> Items {
        get;
        init;
    } = Items;
}
