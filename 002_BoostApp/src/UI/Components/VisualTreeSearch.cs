using System.Windows;
using System.Windows.Media;

namespace Boost.App.UI.Components
{
    /// <summary>
    /// Finds the visual-tree ancestor of a given type, walking up through both
    /// visual and logical parents.
    /// </summary>
    public static class VisualTreeSearch
    {
        public static T? FindAncestor<T>(this DependencyObject? source) where T : DependencyObject
        {
            // Stops at the first element of type T, which may be source itself. Returns null when
            // no ancestor matches.
            while (source != null && source is not T)
            {
                // Non-visual elements, such as content elements, have no visual parent, so their
                // logical parent is used instead.
                source = source is Visual
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return source as T;
        }
    }
}
