using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Boost.App.Core.Services;

/// <summary>
/// Counts the loading operations in progress: each <see cref="ShowLoading"/> adds one, and
/// <see cref="Reset"/> ends them all. <see cref="IsLoading"/> raises PropertyChanged when it flips.
/// </summary>
public sealed class LoadingService : ILoadingService
{
    private int _count;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsLoading => _count > 0;

    public void ShowLoading(string operation = "Loading...")
    {
        if (Interlocked.Increment(ref _count) == 1) Raise(nameof(IsLoading));
    }

    public void Reset()
    {
        if (Interlocked.Exchange(ref _count, 0) > 0) Raise(nameof(IsLoading));
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
