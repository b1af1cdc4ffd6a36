/*
 * Turns the status codes produced by ResolutionRowViewModel.StatusLabel into friendlier display
 * text for WPF bindings. The conversion is one-way, so writing a value back from the UI throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Boost.App.Stocktake.Screens.Resolution;

public sealed class PlainResolutionStatusConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Paired codes such as "READY" and "READY - Configure" collapse to one text. A non-string
        // value gives an empty string, and an unlisted string passes through unchanged.
        return (value as string) switch
        {
            "SUBMITTED"                   => "Submitted to ZENLAVO",
            "FAILED"                      => "Failed - click for info",
            "READY" or "READY - Configure" => "Ready to process",
            "NOT READY" or "NOT READY - Configure" => "Needs setup",
            "NOT READY - Review"          => "Needs review",
            "NOT RECOGNIZED"              => "Choose a resolution",
            _                             => value as string ?? string.Empty
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
