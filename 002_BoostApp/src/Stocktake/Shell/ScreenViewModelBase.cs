/*
 * Base for screen view models: observable and disposable, with navigation hooks that do nothing
 * and a non-blocking default that subclasses may override.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boost.App.Stocktake.Shell;

public abstract class ScreenViewModelBase : ObservableObject, IDisposable
{
    public virtual Task OnNavigatedToAsync() => Task.CompletedTask;

    public virtual Task OnNavigatedFromAsync() => Task.CompletedTask;

    public virtual bool BlocksNavigation => false;

    public virtual void Dispose()
    {
    }
}
