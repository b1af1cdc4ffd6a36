using System.Globalization;
using System.Windows.Data;


namespace Boost.App.Reports.EnterpriseManager;


/// <summary>
/// Converts an empty/null diary attribute enrichment value to a boolean flag used to drive
/// DataTrigger highlight styles in grids (amber = missing data).
/// Usage: <c>{Binding UserName, Converter={StaticResource MissingAttributeFlagConverter}}</c>.
/// </summary>
public sealed class MissingAttributeFlagConverter : IValueConverter
{
	public object Convert( object? value, Type targetType, object? parameter, CultureInfo culture )
	{
		// Must match the text converter's test exactly, so the amber flag and the sentinel text
		// always agree for the same value.
		string s = value is null or DBNull ? "" : value.ToString()?.Trim() ?? "";
		// True means missing; "  " gives true and "X" gives false.
		return s.Length == 0;
	}

	public object ConvertBack( object? value, Type targetType, object? parameter, CultureInfo culture )
		=> throw new NotSupportedException();
}
