/*
 * Init-only settings for DataGridLayoutCoordinator.Attach; SettingsKey names the stored layout,
 * and the null sets mean no required or default-hidden columns.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Boost.App.Core.Services;

namespace Boost.App.UI.Components
{
    public sealed class GridLayoutOptions
    {
        public required string SettingsKey { get; init; }

        public bool EnableColumnChips { get; init; }

        public ItemsControl? ChipBar { get; init; }

        public ISet<string>? DefaultHiddenColumns { get; init; }

        public ISet<string>? RequiredColumns { get; init; }

        public UserSettingsManager? Settings { get; init; }

        public int LayoutVersion { get; init; } = 1;
    }
}
