using System.Threading.Tasks;
using System.Windows;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;

namespace Boost.App.Reports
{
    /// <summary>
    /// Control for Supplier shipping purchases (goods received).
    /// </summary>
    public sealed partial class CwFpPurchasesControl : CwFpPurchasesControlBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CwFpPurchasesControl"/> class.
        /// </summary>
        /// <param name="boostDbContext">Database context for BOOST.</param>
        /// <param name="dbContextFactory">Factory for creating database contexts.</param>
        public CwFpPurchasesControl(
            BoostDbContext boostDbContext,
            IBoostDbContextFactory dbContextFactory)
            : base(boostDbContext, dbContextFactory)
        {
            InitializeComponent();
            // Runs after InitializeComponent, because the named XAML fields it passes on are unset
            // until the markup is loaded.
            CaptureElements();
        }

        /// <summary>
        /// Gets a value indicating whether admin-only columns should be shown.
        /// </summary>
        protected override bool ShowPrivilegedColumns
        {
            // Always false, so this screen never shows admin-only columns.
            get { return false; }
        }

        /// <summary>
        /// Gets the settings identifier for this control.
        /// </summary>
        protected override string SettingsIdentifier
        {
            // Key under which this screen's settings are stored; changing it leaves earlier saved
            // settings behind.
            get { return "CwFpPurchases/Settings"; }
        }

        /// <summary>
        /// Fetches the summary data asynchronously.
        /// </summary>
        /// <param name="startDate">The start date filter.</param>
        /// <param name="endDate">The end date filter.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the summary data.</returns>
        protected override Task<System.Collections.Generic.List<object>> FetchSummaryAsync(string startDate, string endDate)
        {
            // Dates are passed through as strings unchanged, so their format is whatever the base
            // class supplies.
            return _boostDbContext.CW_GetFpSummary(startDate, endDate);
        }

        /// <summary>
        /// Fetches the detail data asynchronously.
        /// </summary>
        /// <param name="startDate">The start date filter.</param>
        /// <param name="endDate">The end date filter.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the detail data.</returns>
        protected override async Task<System.Collections.Generic.List<object>> FetchDetailAsync(string startDate, string endDate)
        {
            // Returns the per-product rows for the whole date range; choosing a partner does not
            // trigger another query here. It runs beside the summary, so on a context of its own.
            await using var detailContext = _dbContextFactory.CreateDbContext();
            return await detailContext.CW_GetFpSalesByProduct(startDate, endDate);
        }

        /// <summary>
        /// Captures UI elements from the XAML via BindElements().
        /// </summary>
        protected override void CaptureElements()
        {
            // Argument order is positional and must match the BindElements parameter list; the
            // null in the eleventh slot stands where this screen has no element, between the misc
            // and purchases totals.
            BindElements(
                ParametersExpander,
                ToggleArrowText,
                DateRangeSelector,
                RunButton,
                ResultsContainer,
                SummaryGrid,
                SummaryTotalsRow,
                TotalMaterialChargeValue,
                TotalServiceChargeValue,
                TotalMiscChargeValue,
                null,
                TotalPurchasesValue,
                PartnerComboBox,
                DetailGrid,
                NoDetailMessage,
                ParameterInfoTextBlock
            );
        }
    }
}
