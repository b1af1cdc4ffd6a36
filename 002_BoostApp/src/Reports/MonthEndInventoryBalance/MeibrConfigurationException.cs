/*
 * An invalid-operation exception carrying a MEIBR configuration error message.
 */
namespace Boost.App.Reports.MonthEndInventoryBalance;

public sealed class MeibrConfigurationException(string message) : InvalidOperationException(message);
