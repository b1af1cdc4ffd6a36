using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Data;
using Boost.App.Core.Data;
using Boost.App.Core.Interfaces;

namespace Boost.App.Reports
{
    /// <summary>
    /// Privileged CW finished product purchases report control.
    /// Extends the standard purchases control with privileged-specific
    /// stored procedures (CW_GetFpSummary_Priv, CW_GetFpSalesByProduct_Priv)
    /// and showPrivilegedColumns = true.
    /// 
    /// This subclass provides only the two privileged stored procedure
    /// calls and the showPrivilegedColumns = true flag.
    /// </summary>
    public sealed partial class CwFpPurchasesPrivControl : CwFpPurchasesControlBase
    {
        public CwFpPurchasesPrivControl(BoostDbContext boostDbContext, IBoostDbContextFactory dbContextFactory)
            : base(boostDbContext, dbContextFactory)
        {
            // InitializeComponent must run first so the named XAML fields are set before
            // CaptureElements hands them to the base class.
            InitializeComponent();
            CaptureElements();
        }

        //? Subclass template method hooks

        protected override bool ShowPrivilegedColumns => true;

        /// <summary>
        /// Keeps the privileged report's saved settings separate from the standard report's.
        /// </summary>
        protected override string SettingsIdentifier => "CwFpPurchasesPriv/Settings";

        protected override async Task<List<object>> FetchSummaryAsync(string startDate, string endDate)
        {
            return await _boostDbContext.CW_GetFpSummary_Priv(startDate, endDate);
        }

        protected override async Task<List<object>> FetchDetailAsync(string startDate, string endDate)
        {
            // Runs beside the summary, so on a context of its own.
            await using var detailContext = _dbContextFactory.CreateDbContext();
            return await detailContext.CW_GetFpSalesByProduct_Priv(startDate, endDate);
        }

        /// <summary>
        /// Wires the partial class's named XAML elements to the
        /// base class. Called from the constructor
        /// after InitializeComponent() resolves {x:Name} bindings.
        /// </summary>
        protected override void CaptureElements()
        {
            BindElements(
                parametersExpander: ParametersExpander,
                toggleArrowText: ToggleArrowText,
                dateRangeSelector: DateRangeSelector,
                runButton: RunButton,
                resultsContainer: ResultsContainer,
                summaryGrid: SummaryGrid,
                summaryTotalsRow: SummaryTotalsRow,
                totalMaterialChargeValue: TotalMaterialChargeValue,
                totalServiceChargeValue: TotalServiceChargeValue,
                totalMiscChargeValue: TotalMiscChargeValue,
                totalCostOfGoodsValue: TotalCostOfGoodsValue,
                totalPurchasesValue: TotalPurchasesValue,
                partnerComboBox: PartnerComboBox,
                detailGrid: DetailGrid,
                noDetailMessage: NoDetailMessage,
                parameterInfoTextBlock: ParameterInfoTextBlock);
        }
    }

    /// <summary>
    /// Multi-value converter that formats days-to-conversion text.
    /// Accepts two values: days-to value and row count.
    /// Returns formatted "N0" of daysTo value when rowCount > 0,
    /// otherwise empty string.
    /// </summary>
    public class DaysToConversionConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Exactly two values are required; a binding that supplies more or fewer shows
            // nothing.
            if (values == null || values.Length != 2)
            {
                return string.Empty;
            }

            if (values[0] == null || values[1] == null)
            {
                return string.Empty;
            }

            // Boxed ints take this path without parsing; any other pair of numeric types falls
            // through to the converting path below.
            if (values[0] is int daysTo && values[1] is int countRows)
            {
                // A zero or negative row count hides the value, so an empty group shows blank
                // rather than 0.
                return countRows > 0
                    ? daysTo.ToString("N0", culture)
                    : string.Empty;
            }

            // Fallback for implicit types
            try
            {
                // Decimal keeps fractional day counts, which "N0" rounds to a whole number with
                // culture group separators, e.g. 1234.6 gives "1,235" in en-US.
                decimal daysToValue = System.Convert.ToDecimal(values[0]);
                int rowCount = System.Convert.ToInt32(values[1]);

                return rowCount > 0
                    ? daysToValue.ToString("N0", culture)
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // One-way only; a TwoWay binding on this converter throws when the target changes.
            throw new System.NotSupportedException("DaysToConversionConverter only supports one-way conversion.");
        }
    }
}
