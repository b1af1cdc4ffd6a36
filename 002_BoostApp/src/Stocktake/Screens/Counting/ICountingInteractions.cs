using System.Collections.Generic;
using Boost.App.Stocktake;
using Boost.App.Stocktake.Data;

namespace Boost.App.Stocktake.Screens.Counting
{
    /// <summary>
    /// Counting screen modal hooks (note dialog, photo gallery, admin count, user pick).
    /// </summary>
    public interface ICountingInteractions
    {
        /// <summary>
        /// Null means no note was entered.
        /// </summary>
        string? AddNote(StocktakeItemRow row);
        void ShowPhotos(IReadOnlyList<ItemPhotoData> photos);
        /// <summary>
        /// Null means no count was given; adminSlot selects which admin count is requested.
        /// </summary>
        decimal? GetAdminCount(StocktakeItemRow row, int adminSlot);
        // The acting counter for a desktop count. Null when none is picked.
        StocktakeUser? PickUser(List<StocktakeUser> users);
    }

    /// <summary>Items data-grid chip filter.</summary>
    public enum ItemsChipFilter
    {
        /// <summary>
        /// All shows every row; the other values narrow the grid.
        /// </summary>
        All,
        Variances,
        NeedsAttention
    }
}
