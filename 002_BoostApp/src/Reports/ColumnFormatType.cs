/*
 * Lists the display formats a report column can use.
 */
namespace Boost.App.Reports;

public enum ColumnFormatType
{
    Text,
    Number,
    Currency,
    Percentage,
    Date,
    Integer
}
