using System.Windows.Data;

namespace Boost.App.Core.Services;

/// <summary>
/// Describes a single column in a <see cref="System.Windows.Controls.DataGrid"/>
/// while supporting a customizable string format.
/// </summary>
/// <remarks>
/// The class encapsulates the information that is required to set up and format a
/// single column in a data grid
/// </remarks>
public record ColumnInfo(
    string Header,
    string? BindingPath = null,
    string? StringFormat = null,
    Func<object, string>? Resolver = null,
    IValueConverter? Converter = null);
