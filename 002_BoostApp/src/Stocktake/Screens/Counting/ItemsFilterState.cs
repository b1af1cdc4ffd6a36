using Boost.App.Stocktake.Data;
using System;
using System.Collections.Generic;

namespace Boost.App.Stocktake.Screens.Counting
{
    /// <summary>
    /// Filters for the item list. A focus overrides the chip, the statuses and the search until it
    /// is cleared.
    /// </summary>
    public sealed class ItemsFilterState
    {
        public string SearchText { get; set; } = string.Empty;
        public HashSet<CountStatusType> StatusFilter { get; } = new HashSet<CountStatusType>();
        public ItemsChipFilter Chip { get; set; }
        public IReadOnlySet<string>? FocusedItemIds { get; private set; }
        public bool IsFocused => FocusedItemIds != null;

        // A focus is a targeted follow-up to an attempted action, and it must be
        // visible: reset every filter so all rows are in view, then narrow to them.
        public void Focus(IReadOnlyCollection<string> itemIds)
        {
            Chip = ItemsChipFilter.All;
            SearchText = string.Empty;
            StatusFilter.Clear();
            // Ids match case-insensitively, and duplicates collapse.
            FocusedItemIds = new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase);
        }

        public void ClearFocus() => FocusedItemIds = null;

        public bool Matches(StocktakeItemRow row)
        {
            // While focused, only the focused ids count; the other filters are ignored.
            if (FocusedItemIds != null)
            {
                return FocusedItemIds.Contains(row.ItemId);
            }

            switch (Chip)
            {
                case ItemsChipFilter.Variances:
                    if (row.VarianceType == null) return false;
                    break;
                case ItemsChipFilter.NeedsAttention:
                    if (!row.NeedsAttention) return false;
                    break;
            }

            // Empty set = all statuses (fresh screen default). Once the user picks any chip, the set is
            // non-empty and rows are filtered to exactly those statuses.
            if (StatusFilter.Count > 0 && !StatusFilter.Contains(CountStatusMapper.FromApiString(row.Status)))
            {
                return false;
            }

            // An empty search matches everything; otherwise any of these fields may contain the
            // text, ignoring case, and null fields never match.
            return string.IsNullOrEmpty(SearchText) ||
                   ContainsIgnoreCase(row.Location, SearchText) ||
                   ContainsIgnoreCase(row.RollItemNum, SearchText) ||
                   ContainsIgnoreCase(row.Supplier, SearchText) ||
                   ContainsIgnoreCase(row.Style, SearchText) ||
                   ContainsIgnoreCase(row.Color, SearchText) ||
                   ContainsIgnoreCase(row.ProdCode, SearchText);
        }

        private static bool ContainsIgnoreCase(string? value, string term) =>
            value?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false;
    }
}
