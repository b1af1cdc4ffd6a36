using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Boost.App.Stocktake.Components
{
    /// <summary>
    /// The session header band. The code-behind opens the overflow menu and
    /// keeps the wait cursor in step with the view model's busy state.
    /// </summary>
    public partial class SessionHeaderView : UserControl
    {
        /// <summary>
        /// Held so the old view model can be unsubscribed when the DataContext changes; otherwise a
        /// replaced view model would keep driving the cursor.
        /// </summary>
        private SessionHeaderViewModel? _viewModel;
        /// <summary>
        /// Records whether this view set Mouse.OverrideCursor, so it only clears a cursor it set
        /// itself.
        /// </summary>
        private bool _waitCursorSet;

        public SessionHeaderView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Opens the overflow menu under its button, handing it the band's
        /// DataContext since a ContextMenu sits outside the visual tree.
        /// </summary>
        private void OverflowButton_Click(object sender, RoutedEventArgs e)
        {
            if (OverflowButton.ContextMenu == null) return;

            // Without this the menu items' Command bindings would have no source to resolve
            // against.
            OverflowButton.ContextMenu.DataContext = DataContext;
            OverflowButton.ContextMenu.PlacementTarget = OverflowButton;
            OverflowButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Keeps the wait cursor on while the view model is busy.
        /// </summary>
        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                // Drops the wait cursor a busy old view model left behind before the new one takes
                // over.
                ShowWaitCursor(false);
            }

            _viewModel = e.NewValue as SessionHeaderViewModel;

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                // A view model that is already busy when attached shows the wait cursor at once,
                // not at its next change.
                ShowWaitCursor(_viewModel.IsBusy);
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SessionHeaderViewModel.IsBusy) || _viewModel == null) return;

            ShowWaitCursor(_viewModel.IsBusy);
        }

        private void ShowWaitCursor(bool show)
        {
            // Skips redundant writes so a repeated false never clears an override cursor set
            // elsewhere.
            if (show == _waitCursorSet) return;

            Mouse.OverrideCursor = show ? Cursors.Wait : null;
            _waitCursorSet = show;
        }
    }
}
