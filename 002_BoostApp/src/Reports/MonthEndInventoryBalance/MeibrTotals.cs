using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Boost.App.Core.Data;

namespace Boost.App.Reports.MonthEndInventoryBalance
{
    public sealed class MeibrTotals
    {
        private readonly Dictionary<string, double> _sums;
        private MeibrTotals(Dictionary<string, double> sums) { _sums = sums; }

        /// <summary>
        /// Asking for a column that is not totaled in the section throws KeyNotFoundException.
        /// </summary>
        public double this[string column] => _sums[column];

        /// <summary>
        /// Sums for the section's totaled columns in `rows`. `rows` must be the exact same
        /// rows the section displays, already filtered and sorted, so the sum always
        /// matches the grid.
        /// </summary>
        public static MeibrTotals Sum(MeibrSection section, IEnumerable<DataRow> rows)
        {
            // Every totaled column starts at 0, so a section with no rows still returns a total
            // for each column.
            var sums = MeibrLayout.TotaledColumns(section).ToDictionary(c => c, _ => 0.0);
            foreach (var r in rows)
            {
                // The keys are copied with ToList because changing dictionary values while
                // enumerating Keys directly would throw.
                foreach (var column in sums.Keys.ToList())
                {
                    if (!(r[column] is DBNull))
                    {
                        sums[column] += Convert.ToDouble(r[column]);
                    }
                }
            }
            return new MeibrTotals(sums);
        }

        public IReadOnlyCollection<string> Columns => _sums.Keys;
    }
}
