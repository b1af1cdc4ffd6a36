using System.Globalization;
using System.Windows.Data;


namespace Boost.App.Reports.EnterpriseManager;


/// <summary>
/// Converts an empty/null diary attribute enrichment value to the "not maintained" sentinel
/// displayed in expander header RTBs.  Non-empty values are passed through unchanged.
/// Usage: <c>{Binding UserName, Converter={StaticResource MissingAttributeTextConverter}}</c>.
/// </summary>
public sealed class MissingAttributeTextConverter : IValueConverter
{
	/// <summary>
	/// Shown text for null, DBNull, empty or whitespace-only values, the "not maintained" state
	/// defined on EmUserDirectory.
	/// </summary>
	public const string MissingText = "— not maintained —";

	public object Convert( object? value, Type targetType, object? parameter, CultureInfo culture )
	{
		// Trimming treats whitespace-only as missing; non-empty values are returned trimmed, e.g.
		// " A1 " becomes "A1".
		string s = value is null or DBNull ? "" : value.ToString()?.Trim() ?? "";
		return s.Length == 0 ? MissingText : s;
	}

	public object ConvertBack( object? value, Type targetType, object? parameter, CultureInfo culture )
		=> throw new NotSupportedException();
}
