/*
 * Drives a documentation viewer by loading the cache's current bundle into a library, building a
 * search index and a tree of collapsible module nodes, and turning article paths, anchors and help
 * keys into URLs that the view is asked to show through NavigationRequested. Startup, window
 * activation and retries all go through the session check. When that check reports an update, or
 * the cache points at a bundle other than the loaded one, the library is reloaded and the current
 * page is requested again. A help key asked for before any library exists is held and applied once
 * a load succeeds. Collapsed module folders live in a set that outlasts reloads and can be saved
 * and restored.
 */
using System.IO;
using System.ComponentModel;
using Boost.App.Documentation.Content;
using Boost.App.Core.Logging;
using Boost.App.Documentation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boost.App.Documentation.ViewModels;

public sealed partial class DocsModuleNode : ObservableObject
{
    /// <summary>
    /// Sets the backing field directly, so building a node raises no IsExpanded change.
    /// </summary>
    public DocsModuleNode(DocsModule module, bool isExpanded)
    {
        Module = module;
        _isExpanded = isExpanded;
    }

    public DocsModule Module { get; }

    /// <summary>
    /// DocumentationViewModel listens for changes to this property to keep its set of collapsed
    /// folders in step.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;
}

public sealed partial class DocumentationViewModel : ObservableObject
{
    /// <summary>
    /// ReadFailed gets one delayed retry; ContentInvalid makes a refresh invalidate the cached
    /// bundle and check again.
    /// </summary>
    private enum LoadOutcome
    {
        Loaded,
        NoBundle,
        ReadFailed,
        ContentInvalid,
    }

    private static readonly TimeSpan TransientLoadRetryDelay = TimeSpan.FromMilliseconds(250);

    private readonly DocsSessionCheck _sessionCheck;
    private readonly DocsCache _cache;
    /// <summary>
    /// Outlasts library reloads; OnLibraryChanged reads it to set each new node's starting
    /// IsExpanded.
    /// </summary>
    private readonly HashSet<string> _collapsedFolders = new(StringComparer.Ordinal);
    private DocsSearchIndex? _searchIndex;
    private Uri? _currentUri;
    private string? _pendingHelpKey;
    /// <summary>
    /// Kept apart from the key because a null key is itself a valid request, passed on to
    /// ResolveHelpKey.
    /// </summary>
    private bool _hasPendingHelpKey;

    [ObservableProperty]
    private DocsLibrary? _library;

    [ObservableProperty]
    private IReadOnlyList<DocsModuleNode> _modules = Array.Empty<DocsModuleNode>();

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<DocsSearchResult> _searchResults = Array.Empty<DocsSearchResult>();

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private IReadOnlyList<DocsHeading> _onThisPage = Array.Empty<DocsHeading>();

    [ObservableProperty]
    private string _breadcrumb = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrint))]
    private string? _currentArticlePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrint))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrint))]
    private bool _isUnavailable;

    [ObservableProperty]
    private string? _loadedBundlePath;

    public bool CanPrint => CurrentArticlePath is not null && !IsLoading && !IsUnavailable;

    public DocumentationViewModel(DocsSessionCheck sessionCheck)
    {
        _sessionCheck = sessionCheck;
        _cache = sessionCheck.Cache;
    }

    public event EventHandler<Uri>? NavigationRequested;

    public Task InitializeAsync(string? helpKey) => InitializeAsync(helpKey, DocsCheckReason.WindowOpened);

    /// <summary>
    /// IsLoading is cleared as soon as a first load succeeds, so the page can show while the
    /// refresh check is still running; IsUnavailable is set only if no library exists even after
    /// that check.
    /// </summary>
    private async Task InitializeAsync(string? helpKey, DocsCheckReason reason)
    {
        IsUnavailable = false;
        IsLoading = true;
        try
        {
            if (Library is null)
            {
                RememberHelpKey(helpKey);
                LoadOutcome outcome = await LoadLibraryAsync();
                if (outcome == LoadOutcome.Loaded)
                    IsLoading = false;
            }

            // Opens the pending key, or the caller's key when nothing is pending, but only when a
            // key is waiting or no page has been shown yet.
            if (Library is not null && (_hasPendingHelpKey || _currentUri is null))
                OpenHelpKey(TakePendingHelpKey(helpKey));

            await RefreshAndApplyAsync(helpKey, reason);

            if (Library is null)
                IsUnavailable = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task RefreshIfStaleAsync()
    {
        await RefreshAndApplyAsync(null, DocsCheckReason.WindowActivated);
        // A bundle that now loads supersedes an earlier failure, whoever triggered the check.
        if (Library is not null)
            IsUnavailable = false;
    }

    private async Task RefreshAndApplyAsync(string? helpKey, DocsCheckReason reason)
    {
        DocsRefreshResult result = await _sessionCheck.CheckAsync(reason);

        if (result == DocsRefreshResult.UpToDate)
        {
            string? current = _cache.CurrentBundlePath;
            // Paths are compared case-insensitively, so the same bundle path in a different case
            // does not reload.
            if (current is not null && !string.Equals(current, LoadedBundlePath, StringComparison.OrdinalIgnoreCase))
            {
                // Only ContentInvalid falls through; Loaded, NoBundle and ReadFailed end the
                // refresh here.
                if (await ApplyCurrentBundleAsync(helpKey) != LoadOutcome.ContentInvalid)
                    return;

                // A cached bundle that will never parse would otherwise block every refresh until
                // the user intervenes.
                if (await _cache.InvalidateCurrentAsync(current, CancellationToken.None))
                    result = await _sessionCheck.CheckAsync(DocsCheckReason.BundleRecovery);
            }
        }

        if (result == DocsRefreshResult.Updated)
            await ApplyCurrentBundleAsync(helpKey);
    }

    private async Task<LoadOutcome> ApplyCurrentBundleAsync(string? helpKey)
    {
        LoadOutcome outcome = await LoadLibraryAsync();
        if (outcome != LoadOutcome.Loaded)
            return outcome;

        // A waiting help key, or a first page, takes priority over reloading the page already
        // shown.
        if (_hasPendingHelpKey || _currentUri is null)
        {
            OpenHelpKey(TakePendingHelpKey(helpKey));
            return outcome;
        }

        // A refresh can replace a bundle without the current URL changing, so the page state is
        // rebuilt and the same page is requested again.
        Uri uri = _currentUri;
        UpdatePageState(uri);
        NavigationRequested?.Invoke(this, uri);
        return outcome;
    }

    [RelayCommand]
    private Task Retry() => InitializeAsync(_pendingHelpKey, DocsCheckReason.UserRetry);

    public void Open(DocsTarget? target)
        => Navigate(BuildUri(target?.ArticlePath, target?.Anchor));

    public void OpenHelpKey(string? key)
    {
        if (Library is null)
        {
            RememberHelpKey(key);
            return;
        }

        Open(Library.ResolveHelpKey(key));
    }

    private void RememberHelpKey(string? key)
    {
        _pendingHelpKey = key;
        _hasPendingHelpKey = true;
    }

    /// <summary>
    /// Clears the flag but keeps the value so that Retry can use it again.
    /// </summary>
    private string? TakePendingHelpKey(string? fallback)
    {
        if (!_hasPendingHelpKey)
            return fallback;

        _hasPendingHelpKey = false;
        return _pendingHelpKey;
    }

    public void OpenSearchResult(DocsSearchResult result)
        => Navigate(BuildUri(result.ArticlePath, result.Anchor));

    public void OpenArticle(DocsArticle article) => Navigate(BuildUri(article.Path, null));

    public void OpenHeading(DocsHeading heading)
    {
        if (CurrentArticlePath is null)
            return;

        Navigate(BuildUri(CurrentArticlePath, heading.Anchor));
    }

    /// <summary>
    /// Backslashes become slashes, leading slashes are trimmed and each segment is escaped on its
    /// own, so "\guides\My File.md" with anchor "setup" gives the path "guides/My%20File.md#setup".
    /// The anchor is added without escaping, and it is dropped when there is no path.
    /// </summary>
    public Uri BuildUri(string? articlePath, string? anchor)
    {
        string path = string.IsNullOrEmpty(articlePath)
            ? string.Empty
            : string.Join('/', articlePath.Replace('\\', '/').TrimStart('/').Split('/')
                .Select(Uri.EscapeDataString));

        string fragment = string.IsNullOrEmpty(anchor) || path.Length == 0 ? string.Empty : "#" + anchor;
        return new Uri($"https://docs.boost.example/{path}{fragment}");
    }

    /// <summary>
    /// Pages on other hosts are ignored. This records a navigation the view has already made, so it
    /// does not raise NavigationRequested again.
    /// </summary>
    public void OnNavigated(Uri uri)
    {
        if (!string.Equals(uri.Host, "docs.boost.example", StringComparison.OrdinalIgnoreCase))
            return;

        // A page the user reached on their own cancels any waiting help key, so a later load does
        // not move them away from it.
        _hasPendingHelpKey = false;
        _currentUri = uri;
        UpdatePageState(uri);
    }

    public void RestoreCollapsedModules(IEnumerable<string> folders)
    {
        // Replaces the saved set rather than merging with it, then applies it to whatever nodes
        // already exist.
        _collapsedFolders.Clear();
        _collapsedFolders.UnionWith(folders);
        foreach (DocsModuleNode node in Modules)
            node.IsExpanded = !_collapsedFolders.Contains(node.Module.Folder);
    }

    public IReadOnlyList<string> GetCollapsedModuleFolders()
    {
        // With a library loaded, the live node states are returned, so saved folders that the
        // library no longer has are dropped.
        if (Library is not null)
            return Modules.Where(n => !n.IsExpanded).Select(n => n.Module.Folder).ToList();

        return _collapsedFolders.ToList();
    }

    private void OnModuleNodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not DocsModuleNode node || e.PropertyName != nameof(DocsModuleNode.IsExpanded))
            return;

        if (node.IsExpanded)
        {
            _collapsedFolders.Remove(node.Module.Folder);
            return;
        }

        _collapsedFolders.Add(node.Module.Folder);
    }

    /// <summary>
    /// The view model updates its own state before raising the event, so listeners already see the
    /// new breadcrumb and headings.
    /// </summary>
    private void Navigate(Uri uri)
    {
        _hasPendingHelpKey = false;
        _currentUri = uri;
        UpdatePageState(uri);
        NavigationRequested?.Invoke(this, uri);
    }

    private void UpdatePageState(Uri uri)
    {
        // Unescapes the path that BuildUri escaped, so "/guides/My%20File.md" is looked up as
        // "guides/My File.md".
        string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        DocsArticle? article = Library?.FindArticle(path);
        if (article is null)
        {
            CurrentArticlePath = null;
            Breadcrumb = string.Empty;
            OnThisPage = Array.Empty<DocsHeading>();
            return;
        }

        DocsModule? module = Library!.Modules.FirstOrDefault(m => m.Folder == article.ModuleFolder);
        DocsModuleNode? node = Modules.FirstOrDefault(n => n.Module.Folder == article.ModuleFolder);
        // Expands the module only when the article changes, so if the user collapses the current
        // module it stays collapsed through heading jumps and refreshes.
        if (node is not null && !string.Equals(article.Path, CurrentArticlePath, StringComparison.Ordinal))
            node.IsExpanded = true;

        CurrentArticlePath = article.Path;
        Breadcrumb = module is null ? article.Title : module.Title + " > " + article.Title;
        // Only level 2 and level 3 headings are listed for in-page navigation.
        OnThisPage = article.Headings.Where(h => h.Level is 2 or 3).ToList();
    }

    private async Task<LoadOutcome> LoadLibraryAsync()
    {
        string? path = _cache.CurrentBundlePath;
        if (path is null)
            return LoadOutcome.NoBundle;

        // Only a read failure is retried, once after the delay; invalid content is returned at
        // once.
        LoadOutcome outcome = TryLoadLibrary(path);
        if (outcome == LoadOutcome.ReadFailed)
        {
            await Task.Delay(TransientLoadRetryDelay);
            outcome = TryLoadLibrary(path);
        }

        return outcome;
    }

    private LoadOutcome TryLoadLibrary(string path)
    {
        try
        {
            DocsLibrary library = DocsLibrary.Load(path);
            _searchIndex = new DocsSearchIndex(library);
            // Setting Library raises OnLibraryChanged, which rebuilds Modules; the search index is
            // already built by then.
            Library = library;
            LoadedBundlePath = path;
            // Runs the current query again so that its results come from the new index.
            OnSearchQueryChanged(SearchQuery);
            return LoadOutcome.Loaded;
        }
        catch (Exception ex)
        {
            LoadOutcome outcome = IsTransientReadError(ex) ? LoadOutcome.ReadFailed : LoadOutcome.ContentInvalid;
            AppLog.Warn($"Documentation bundle {Path.GetFileName(path)} could not be loaded ({outcome}): {ex.GetType().Name}");
            return outcome;
        }
    }

    /// <summary>
    /// Access denied and I/O errors other than a missing file or folder may succeed on the retry;
    /// any other exception, including a parse failure, counts as invalid content.
    /// </summary>
    private static bool IsTransientReadError(Exception ex)
        => ex is UnauthorizedAccessException
            || ex is IOException and not FileNotFoundException and not DirectoryNotFoundException;

    partial void OnLibraryChanged(DocsLibrary? value)
    {
        // Detaching the old nodes stops them from changing the collapsed set after they are
        // replaced.
        foreach (DocsModuleNode node in Modules)
            node.PropertyChanged -= OnModuleNodeChanged;

        List<DocsModuleNode> nodes = (value?.Modules ?? Array.Empty<DocsModule>())
            .Select(m => new DocsModuleNode(m, !_collapsedFolders.Contains(m.Folder)))
            .ToList();

        foreach (DocsModuleNode node in nodes)
            node.PropertyChanged += OnModuleNodeChanged;

        Modules = nodes;
    }

    partial void OnSearchQueryChanged(string value)
    {
        IsSearching = !string.IsNullOrWhiteSpace(value);
        // A blank or whitespace-only query, or no index yet, gives no results; otherwise at most
        // 30 are returned.
        SearchResults = !IsSearching || _searchIndex is null
            ? Array.Empty<DocsSearchResult>()
            : _searchIndex.Search(value, 30);
    }
}
