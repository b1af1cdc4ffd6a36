/*
 * A user control with no logic beyond loading its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Boost.App.Stocktake.Components
{
    public partial class CountingSummaryStrip : UserControl
    {
        public CountingSummaryStrip()
        {
            // Without this call the XAML content and named elements are never created.
            this.InitializeComponent();
        }
    }
}
