/*
 * Builds the feedback feature list from the navigation structure. "General" comes first and
 * carries no feature codes. After it comes one option for each distinct required feature that
 * BoostFeatures resolves to feature and sub-feature codes, in flattened menu order.
 */
using Boost.App.Core;
using Boost.App.Core.Models;
using Boost.App.Core.Services;

namespace Boost.App.UI.Windows
{
    /// <summary>The features feedback can be about: "General", then every menu item that names a feature, in menu order.</summary>
    public static class FeedbackFeatureCatalog
    {
        public const string General = "General";

        public static IReadOnlyList<FeatureOption> Build(IEnumerable<NavigationItem> structure)
        {
            var options = new List<FeatureOption> { new(General, null!, null!) };
            // Case-insensitive, so "Reports" and "reports" count as one feature. Only the first
            // menu item naming a feature adds an option.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in NavigationService.Flatten(structure))
            {
                if (string.IsNullOrEmpty(item.RequiredFeature) || !seen.Add(item.RequiredFeature)) continue;
                // Items whose required feature does not resolve to an access entry are left out.
                if (BoostFeatures.ResolveAccessEntry(item.RequiredFeature) is not var (feature, subFeature)) continue;
                // For example, item "Sales" under module "Reports" becomes "Reports - Sales". An
                // item with no module parent keeps its own name.
                var name = item.Parent is { Type: NavigationItemType.Module } parent ? $"{parent.Name} - {item.Name}" : item.Name;
                options.Add(new FeatureOption(name, feature, subFeature!));
            }
            return options;
        }
    }
}
