using System.Linq;
using System.Windows;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Result returned from the message box.
    /// </summary>
    public enum BoostMessageBoxResult
    {
        /// <summary>
        /// None is the result when no button produced a value.
        /// </summary>
        None,
        OK,
        Cancel,
        Yes,
        No,
        Retry
    }

    /// <summary>
    /// Button configuration for the message box.
    /// </summary>
    public enum BoostMessageBoxButtons
    {
        /// <summary>
        /// ExitReturn and ContinueReturn have no result member named after them, so they must map
        /// onto the existing results.
        /// </summary>
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
        RetryCancel,
        ExitReturn,
        ContinueReturn
    }

    /// <summary>
    /// Message box style/icon type.
    /// </summary>
    public enum BoostMessageBoxType
    {
        Information,
        Warning,
        Error,
        Question,
        Success
    }
}
