using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Boost.App.Core.Services;

namespace Boost.App.UI.Components;

/// <summary>
/// Persists DataGrid column widths across app launches.
///
/// The attached <see cref="LayoutKeyProperty"/> identifies a column in the saved layout; the attached
/// <see cref="UserSizedProperty"/> records whether the user has manually resized (or double-clicked to
/// best-fit) the column.
/// Columns without an explicit key fall back to their header text, then their sort member path, then their
/// display index.
/// </summary>
public static class DataGridColumnLayout
{
    public static readonly DependencyProperty LayoutKeyProperty =
        DependencyProperty.RegisterAttached(
            "LayoutKey",
            typeof(string),
            typeof(DataGridColumnLayout),
            new PropertyMetadata(null));

    public static readonly DependencyProperty UserSizedProperty =
        DependencyProperty.RegisterAttached(
            "UserSized",
            typeof(bool),
            typeof(DataGridColumnLayout),
            new PropertyMetadata(false));

    private const string FallbackKeyPrefix = "#";
    private const string LeftGripperName = "PART_LeftHeaderGripper";
    private const string RightGripperName = "PART_RightHeaderGripper";

    public static string? GetLayoutKey(DataGridColumn column)
        => (string?)column.GetValue(LayoutKeyProperty);

    public static void SetLayoutKey(DataGridColumn column, string? value)
        => column.SetValue(LayoutKeyProperty, value);

    public static bool GetUserSized(DataGridColumn column)
        => (bool)column.GetValue(UserSizedProperty);

    public static void SetUserSized(DataGridColumn column, bool value)
        => column.SetValue(UserSizedProperty, value);

    /* A manual resize happens one of two ways:

       • Drag a column's edge gripper. The column's width is remembered when DragStarted fires and
         compared in DragCompleted; the column is marked as user-sized only if the width actually changed.
       • Double-click a column's edge gripper — WPF's "best fit" gesture. There is no DragCompleted event
         for a double-click, so listen for MouseDown on the gripper and check ClickCount. */
    private static bool _resizeTrackingRegistered;

    public static void RegisterResizeTracking()
    {
        // Class handlers are process-wide and cannot be removed, so registering twice would run
        // each handler twice per event.
        if (_resizeTrackingRegistered)
        {
            return;
        }

        _resizeTrackingRegistered = true;

        // handledEventsToo is needed because the DataGrid header marks gripper events handled
        // before they bubble here.
        EventManager.RegisterClassHandler(
            typeof(DataGrid),
            Thumb.DragStartedEvent,
            new DragStartedEventHandler(OnGripperDragStarted),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(DataGrid),
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler(OnGripperDragCompleted),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(DataGrid),
            Mouse.MouseDownEvent,
            new MouseButtonEventHandler(OnGripperMouseDown),
            handledEventsToo: true);
    }

    /// <summary>The column's current width if it was explicitly resized by the user, otherwise 0.</summary>
    public static double SavedWidth(DataGridColumn column)
    {
        if (!GetUserSized(column))
        {
            return 0;
        }

        // Prefer the rendered width; a Star or Auto width has no usable Value, so those give 0
        // when nothing has been rendered yet.
        if (column.ActualWidth > 0)
        {
            return column.ActualWidth;
        }

        return column.Width.IsAbsolute ? column.Width.Value : 0;
    }

    /// <summary>
    /// Applies a saved width ahead of the DataGrid's initial measure pass. A saved width too wide to leave
    /// room for the other columns is ignored, otherwise last session's layout could crush every column
    /// that is measured after it.
    /// </summary>
    public static void RestoreWidth(
        DataGridColumn column,
        DataGridColumnSettings setting,
        double maxWidth = double.PositiveInfinity)
    {
        // A width equal to maxWidth is still applied; only strictly wider values are skipped, as
        // are zero and negative widths.
        if (!setting.UserSized || setting.Width <= 0 || setting.Width > maxWidth)
        {
            return;
        }

        column.Width = new DataGridLength(setting.Width);
        SetUserSized(column, true);
    }

    private static void OnGripperDragStarted(object sender, DragStartedEventArgs e)
    {
        var column = ResizedColumn(sender, e);
        if (column != null)
        {
            // Stored per column so concurrent grids do not share one start width.
            column.SetValue(DragStartWidthProperty, column.ActualWidth);
        }
    }

    private static void OnGripperDragCompleted(object sender, DragCompletedEventArgs e)
    {
        var column = ResizedColumn(sender, e);
        if (column is null)
        {
            return;
        }

        // Cleared before the canceled check so a stale start width never carries into the next
        // drag.
        var startWidth = (double?)column.GetValue(DragStartWidthProperty);
        column.ClearValue(DragStartWidthProperty);
        if (e.Canceled || startWidth is not double start)
        {
            return;
        }

        // A drag that ends at the starting width (click without moving) does not mark the column,
        // so an auto-sized column stays auto-sized.
        if (!column.ActualWidth.Equals(start))
        {
            SetUserSized(column, true);
        }
    }

    private static void OnGripperMouseDown(object sender, MouseButtonEventArgs e)
    {
        // ClickCount counts 1, 2, 3, 4 within the double-click interval, so even counts are the
        // second click of each pair; a plain click or triple-click is not best fit.
        if (e.ChangedButton != MouseButton.Left || e.ClickCount % 2 != 0)
        {
            return;
        }

        var column = ResizedColumn(sender, e);
        if (column is null || !column.CanUserResize)
        {
            return;
        }

        // Let the best-fit resize be applied before marking the column as user-sized.
        ((DataGrid)sender).UpdateLayout();
        SetUserSized(column, true);
    }

    private static DataGridColumn? ResizedColumn(object sender, RoutedEventArgs e)
    {
        // Class handlers see events from every Thumb inside the grid, including scroll bars; only
        // header grippers whose column belongs to this grid qualify.
        if (sender is not DataGrid grid ||
            e.OriginalSource is not Thumb ||
            ((FrameworkElement)e.OriginalSource).TemplatedParent is not DataGridColumnHeader header ||
            header.Column is not { } column ||
            !grid.Columns.Contains(column))
        {
            return null;
        }

        // Any other Thumb in a header template that is not one of the two named grippers yields
        // null.
        if (((FrameworkElement)e.OriginalSource).Name == RightGripperName)
        {
            return column;
        }

        if (((FrameworkElement)e.OriginalSource).Name != LeftGripperName)
        {
            return null;
        }

        // A left gripper resizes the column to its left, so walk back to the nearest visible
        // column by display order; hidden columns have no gripper of their own. Null for the first
        // visible column.
        for (var displayIndex = column.DisplayIndex - 1; displayIndex >= 0; displayIndex--)
        {
            var previous = grid.ColumnFromDisplayIndex(displayIndex);
            if (previous.Visibility == Visibility.Visible)
            {
                return previous;
            }
        }

        return null;
    }

    public static string GetKey(DataGridColumn column, int columnIndex)
    {
        var explicitKey = GetLayoutKey(column);
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            return explicitKey;
        }

        // Header text is used without the prefix, so a header reading "#Name" would share a key
        // with a column whose SortMemberPath is "Name".
        if (column.Header is string { Length: > 0 } header)
        {
            return header;
        }

        if (!string.IsNullOrEmpty(column.SortMemberPath))
        {
            return FallbackKeyPrefix + column.SortMemberPath;
        }

        // An index-based key changes if columns are reordered in code or markup, so its saved
        // width then lands on a different column.
        return $"{FallbackKeyPrefix}{columnIndex}";
    }

    private static readonly DependencyProperty DragStartWidthProperty =
        DependencyProperty.RegisterAttached(
            "DragStartWidth",
            typeof(double?),
            typeof(DataGridColumnLayout),
            new PropertyMetadata(null));
}
