using System.ComponentModel;

namespace Boost.App.Core.Services;

/// <summary>
/// Interface for loading operation management.
/// </summary>
public interface ILoadingService : INotifyPropertyChanged
{
    /// <summary>
    /// Gets whether any loading operation is in progress.
    /// </summary>
    bool IsLoading { get; }

    /// <summary>
    /// Shows the loading indicator with the specified operation name.
    /// Uses reference counting - call multiple times to track concurrent operations.
    /// </summary>
    /// <param name="operation">Name of the operation for display purposes.</param>
    void ShowLoading(string operation = "Loading...");

    /// <summary>
    /// Resets all loading operations and hides the loading indicator.
    /// </summary>
    void Reset();
}
