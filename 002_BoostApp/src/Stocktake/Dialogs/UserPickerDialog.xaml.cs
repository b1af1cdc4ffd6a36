/*
 * Lets a person pick one user from a list that narrows as they type, matching on full name or
 * email. The full list is kept unchanged, and each text change builds a new filtered list and
 * binds it to the grid. Double-clicking a selected row or pressing Select sets SelectedUser and
 * closes with a true result; Cancel closes with false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Boost.App.UI.Windows;

namespace Boost.App.Stocktake.Dialogs;

public partial class UserPickerDialog : BrandWindow
{
    private readonly List<StocktakeUser> _allUsers;
    private List<StocktakeUser> _filteredUsers;

    /// <summary>
    /// The user the person confirmed. Null when cancelled or closed.
    /// </summary>
    public StocktakeUser? SelectedUser { get; private set; }

    public UserPickerDialog(List<StocktakeUser> users)
    {
        InitializeComponent();
        _allUsers = users;
        // Copies the list, so filtering never alters _allUsers.
        _filteredUsers = new List<StocktakeUser>(_allUsers);
        UsersDataGrid.ItemsSource = _filteredUsers;
        Loaded += (_, _) => SearchTextBox.Focus();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var searchTerm = SearchTextBox.Text.Trim();

        // Blank or whitespace-only text restores every user; otherwise the match is a
        // case-insensitive substring, so "SMI" matches an email containing "smith".
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            _filteredUsers = _allUsers.ToList();
        }
        else
        {
            _filteredUsers = _allUsers.Where(u =>
                u.FullName.Contains(searchTerm, System.StringComparison.OrdinalIgnoreCase) ||
                u.Email.Contains(searchTerm, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Assigning the new list is what refreshes the grid, because each filter pass builds a
        // fresh List.
        UsersDataGrid.ItemsSource = _filteredUsers;
    }

    private void UsersDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Select stays disabled until a row is selected.
        SelectButton.IsEnabled = UsersDataGrid.SelectedItem != null;
    }

    private void UsersDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Confirms only when a user row is selected, in the same way as the Select button.
        if (UsersDataGrid.SelectedItem is StocktakeUser user)
        {
            SelectedUser = user;
            DialogResult = true;
            Close();
        }
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        if (UsersDataGrid.SelectedItem is StocktakeUser user)
        {
            SelectedUser = user;
            DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
