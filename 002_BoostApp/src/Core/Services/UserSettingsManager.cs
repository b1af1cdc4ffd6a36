using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Centralized, concurrency-safe user settings management with smart batching:
    /// - Memory caching to avoid repeated disk reads
    /// - Smart batching to minimize network operations
    /// - Thread-safe operations with minimal locking
    /// </summary>
    public sealed class UserSettingsManager : IDisposable
    {
        // Column filtering constants
        private static readonly string[] ColumnPropertySuffixes = { "_Visible", "_DisplayIndex", "_Width", "_UserSized" };

        // Thread-safe operations
        private static readonly ReaderWriterLockSlim _settingsLock = new();

        // Instance tracking for app-wide save operations
        private static readonly List<WeakReference<UserSettingsManager>> _activeInstances = new();
        private static readonly object _instanceLock = new();

        // Optimized for network storage
        private const int AutoSaveDelayMs = 2000; // Delay for auto-save operations
        private const string SettingsDirectoryName = "UserSettings";
        private const string WindowSettingsPrefix = "WindowSettings/";
        private const string DataGridSettingsPrefix = "DataGridSettings/";
        private const string DataGridLayoutVersionsCategory = "DataGridLayoutVersions";
        private const string HeaderSettingSuffix = "_Header";
        private const string VisibleSettingSuffix = "_Visible";
        private const string DisplayIndexSettingSuffix = "_DisplayIndex";
        private const string WidthSettingSuffix = "_Width";
        private const string UserSizedSettingSuffix = "_UserSized";
        // Settings management
        private readonly Dictionary<string, Dictionary<string, object?>> _settingsCache = new();
        private readonly Timer _autoSaveTimer;
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly HashSet<string> _dirtyCategories = new();
        private readonly string _settingsFilePath;
        private readonly string _username;
        // State tracking
        private bool _disposed;
        private bool _isDirty;
        private bool _settingsLoaded;
        /// <summary>
        /// Initializes a new instance using the default settings path.
        /// </summary>
        public UserSettingsManager() : this(null)
        {
        }
        /// <summary>
        /// Initializes a new instance of UserSettingsManager.
        /// </summary>
        /// <param name="settingsFilePath">Optional file path override for testing</param>
        internal UserSettingsManager(string? settingsFilePath)
        {
            try
            {
                _jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNameCaseInsensitive = true,
                    Converters = { new SettingsJsonConverter() }
                };
                _username = GetSanitizedUsername();
                // A given path takes the place of the shared-folder path, so the username is used
                // only for the default file name.
                _settingsFilePath = string.IsNullOrEmpty(settingsFilePath) ? InitializeSettingsPath() : settingsFilePath;
                // Initialize timer that manages all saves (both auto and forced)
                _autoSaveTimer = new Timer(AutoSaveCallback, null, Timeout.Infinite, Timeout.Infinite);
                // Verify the settings directory is writable
                CheckFilePermissions();
                // Register this instance for app-wide save operations
                lock (_instanceLock)
                {
                    _activeInstances.Add(new WeakReference<UserSettingsManager>(this));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"UserSettingsManager initialization failed: {ex}");
            }
        }
        /// <summary>
        /// Disposes the settings manager with immediate save.
        /// </summary>
        public void Dispose() => Dispose(true);
        /// <summary>
        /// Provides a mechanism for a component to signal services that it is shutting down
        /// and they should save any pending data. Used primarily for app-wide save operations.
        /// </summary>
        public static void SaveAllInstances()
        {
            lock (_instanceLock)
            {
                // Dead references are collected first and removed after the loop, because the list
                // cannot change while it is being enumerated.
                var deadReferences = new List<WeakReference<UserSettingsManager>>();
                foreach (var weakRef in _activeInstances)
                {
                    if (weakRef.TryGetTarget(out var instance))
                    {
                        try
                        {
                            // The save runs while _instanceLock is held, so instances cannot
                            // register or dispose until every save has finished.
                            instance.SaveImmediately();
                        }
                        catch
                        {
                            // Continue with other instances even if one fails
                        }
                    }
                    else
                    {
                        deadReferences.Add(weakRef);
                    }
                }
                // Clean up dead references
                foreach (var deadRef in deadReferences)
                {
                    _ = _activeInstances.Remove(deadRef);
                }
            }
        }
        /// <summary>
        /// Gets the sanitized username for file naming.
        /// </summary>
        private static string GetSanitizedUsername()
        {
            var username = WindowsIdentity.GetCurrent().Name.Split('\\').LastOrDefault() ?? "default";
            return Path.GetInvalidFileNameChars().Aggregate(username, (current, c) => current.Replace(c, '_'));
        }
        /// <summary>
        /// Initializes the settings file path using shared network directory.
        /// </summary>
        private string InitializeSettingsPath()
        {
            var sharedDir = SharedDirectoryProvider.GetSharedDirectoryPath(SettingsDirectoryName);
            if (!Directory.Exists(sharedDir))
            {
                _ = Directory.CreateDirectory(sharedDir);
            }
            return Path.Combine(sharedDir, $"{_username}.json");
        }
        /// <summary>
        /// Saves window settings for a specific window.
        /// Uses batched saving to minimize network operations.
        /// </summary>
        /// <param name="windowName">Name of the window</param>
        /// <param name="settings">Dictionary of settings to save</param>
        public void SaveWindowSettings(string windowName, Dictionary<string, object?> settings)
        {
            if (string.IsNullOrEmpty(windowName) || settings == null)
            {
                return;
            }
            _settingsLock.EnterWriteLock();
            try
            {
                LoadSettingsIfNeeded();
                var categoryKey = WindowSettingsPrefix + windowName;
                // The incoming dictionary is copied, so later changes by the caller do not reach
                // the cache unsaved and unlocked.
                _settingsCache[categoryKey] = new Dictionary<string, object?>(settings);
                _dirtyCategories.Add(categoryKey);
                MarkDirtyAndScheduleSave();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"SaveWindowSettings failed for {windowName}: {ex}");
            }
            finally
            {
                _settingsLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Loads window settings for a specific window.
        /// Uses in-memory cache to minimize network operations.
        /// </summary>
        /// <param name="windowName">Name of the window</param>
        /// <returns>Dictionary of settings or empty dictionary if not found</returns>
        public Dictionary<string, object?> LoadWindowSettings(string windowName)
        {
            if (string.IsNullOrEmpty(windowName))
            {
                return new Dictionary<string, object?>();
            }
            try
            {
                // The load runs before the read lock is taken, because LoadSettingsIfNeeded can
                // change the cache and must not run under a read lock.
                LoadSettingsIfNeeded();
                _settingsLock.EnterReadLock();
                try
                {
                    var categoryKey = WindowSettingsPrefix + windowName;
                    if (_settingsCache.TryGetValue(categoryKey, out var settings))
                    {
                        // A copy is returned so the caller cannot change the cached dictionary
                        // outside the lock.
                        return new Dictionary<string, object?>(settings);
                    }
                    return new Dictionary<string, object?>();
                }
                finally
                {
                    _settingsLock.ExitReadLock();
                }
            }
            catch (Exception)
            {
                // Return empty settings instead of throwing to prevent app crashes
                return new Dictionary<string, object?>();
            }
        }
        /// <summary>
        /// Saves DataGrid column settings.
        /// </summary>
        /// <param name="gridIdentifier">Unique identifier for the grid</param>
        /// <param name="columnSettings">List of column settings</param>
        public void SaveDataGridSettings(string gridIdentifier, List<DataGridColumnSettings> columnSettings)
        {
            if (string.IsNullOrEmpty(gridIdentifier) || columnSettings == null)
            {
                return;
            }
            _settingsLock.EnterWriteLock();
            try
            {
                LoadSettingsIfNeeded();
                var categoryKey = DataGridSettingsPrefix + gridIdentifier;
                var settingsDict = ConvertColumnSettingsToDict(columnSettings);
                _settingsCache[categoryKey] = settingsDict;
                _dirtyCategories.Add(categoryKey);
                MarkDirtyAndScheduleSave();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"SaveDataGridSettings failed for {gridIdentifier}: {ex}");
            }
            finally
            {
                _settingsLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Loads DataGrid column settings.
        /// </summary>
        /// <param name="gridIdentifier">Unique identifier for the grid</param>
        /// <returns>List of column settings or empty list if not found</returns>
        public List<DataGridColumnSettings> LoadDataGridSettings(string gridIdentifier)
        {
            if (string.IsNullOrEmpty(gridIdentifier))
            {
                return [];
            }
            try
            {
                LoadSettingsIfNeeded();
                _settingsLock.EnterReadLock();
                try
                {
                    var categoryKey = DataGridSettingsPrefix + gridIdentifier;
                    if (!_settingsCache.TryGetValue(categoryKey, out var settingsDict))
                    {
                        return [];
                    }
                    return ConvertDictToColumnSettings(settingsDict);
                }
                finally
                {
                    _settingsLock.ExitReadLock();
                }
            }
            catch (Exception)
            {
                return [];
            }
        }
        public bool ResetDataGridLayoutIfOutdated(string gridIdentifier, int currentVersion)
        {
            if (string.IsNullOrEmpty(gridIdentifier))
            {
                return false;
            }
            _settingsLock.EnterWriteLock();
            try
            {
                LoadSettingsIfNeeded();
                var existingVersion = 0;
                if (_settingsCache.TryGetValue(DataGridLayoutVersionsCategory, out var versionSettings)
                    && versionSettings.TryGetValue(gridIdentifier, out var rawVersion))
                {
                    existingVersion = ConvertValue(rawVersion, 0);
                }
                // A grid with no recorded version counts as version 0, so passing 1 or higher
                // resets the saved layout the first time.
                if (existingVersion >= currentVersion)
                {
                    return false;
                }
                // Removing the layout from the cache while marking it dirty makes SaveToFile
                // delete that category from the file too.
                _ = _settingsCache.Remove(DataGridSettingsPrefix + gridIdentifier);
                _ = _dirtyCategories.Add(DataGridSettingsPrefix + gridIdentifier);
                if (!_settingsCache.TryGetValue(DataGridLayoutVersionsCategory, out versionSettings))
                {
                    versionSettings = [];
                    _settingsCache[DataGridLayoutVersionsCategory] = versionSettings;
                }
                // currentVersion is stored as an int, but after a reload it comes back as a long.
                // ConvertValue converts it back to an int.
                versionSettings[gridIdentifier] = currentVersion;
                _ = _dirtyCategories.Add(DataGridLayoutVersionsCategory);
                MarkDirtyAndScheduleSave();
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"ResetDataGridLayoutIfOutdated failed for {gridIdentifier}: {ex}");
                return false;
            }
            finally
            {
                _settingsLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Gets a value from the settings dictionary with type safety.
        /// </summary>
        public static T GetValue<T>(Dictionary<string, object?> settings, string key, T defaultValue)
        {
            if (!settings.TryGetValue(key, out var value))
            {
                return defaultValue;
            }
            try
            {
                return ConvertValue(value, defaultValue);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Resets all user settings and clears the settings file.
        /// WARNING: This operation cannot be undone and will remove all saved user preferences.
        /// </summary>
        public void ResetAllUserSettings()
        {
            _settingsLock.EnterWriteLock();
            try
            {
                // Stop any pending auto-save operations
                _ = (_autoSaveTimer?.Change(Timeout.Infinite, Timeout.Infinite));
                // Clear in-memory cache
                _settingsCache.Clear();
                _dirtyCategories.Clear();
                // Reset state flags
                _settingsLoaded = false;
                _isDirty = false;
                // Delete the settings file if it exists
                if (File.Exists(_settingsFilePath))
                {
                    File.Delete(_settingsFilePath);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"ResetAllUserSettings failed: {ex}");
            }
            finally
            {
                _settingsLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Forces an immediate save of any pending settings changes.
        /// </summary>
        public void SaveImmediately()
        {
            // Nothing is written when no change is pending. The timer is stopped before the lock
            // is taken, so the callback does not run a second save right after this one.
            if (!_isDirty)
            {
                return;
            }
            // Cancel any pending timer
            _ = (_autoSaveTimer?.Change(Timeout.Infinite, Timeout.Infinite));
            _settingsLock.EnterWriteLock();
            try
            {
                SaveToFile();
                // Force disk flush to ensure everything is written
                if (File.Exists(_settingsFilePath))
                {
                    // The file is reopened only to flush it to disk. The write itself has already
                    // happened in SaveToFile.
                    using var stream = new FileStream(_settingsFilePath, FileMode.Open);
                    stream.Flush(true);
                }
            }
            finally
            {
                _settingsLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Loads settings from file only if not already loaded.
        /// </summary>
        private void LoadSettingsIfNeeded()
        {
            // This first check runs without any lock. The second check inside lock(this) makes
            // sure only one thread reads the file.
            if (_settingsLoaded)
            {
                return;
            }
            // Double-check locking pattern for thread safety
            lock (this)
            {
                if (_settingsLoaded)
                {
                    return;
                }
                try
                {
                    if (File.Exists(_settingsFilePath))
                    {
                        var jsonContent = File.ReadAllText(_settingsFilePath);
                        // Handle empty or invalid JSON files
                        if (string.IsNullOrWhiteSpace(jsonContent) || jsonContent.Trim().Length < 2)
                        {
                            // Empty or invalid file, backup and start fresh
                            CreateBackupAndReset();
                            _settingsLoaded = true;
                            return;
                        }
                        // The converter turns each value into a bool, long, double, string, null
                        // or JsonElement, never into its original CLR type.
                        var loadedSettings = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object?>>>(jsonContent, _jsonOptions);
                        if (loadedSettings != null)
                        {
                            _settingsCache.Clear();
                            foreach (var kvp in loadedSettings)
                            {
                                _settingsCache[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                    _settingsLoaded = true;
                }
                catch (JsonException ex)
                {
                    System.Diagnostics.Trace.TraceError($"LoadSettingsIfNeeded JSON parsing failed: {ex}");
                    // The unreadable file is kept under a timestamped "_corrupted_" name before
                    // deletion, so the user's data can still be recovered by hand.
                    CreateBackupAndReset();
                    _settingsLoaded = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"LoadSettingsIfNeeded failed: {ex}");
                    // The load is marked as done even when it fails, so later calls use the empty
                    // cache instead of retrying the shared folder on every read.
                    _settingsLoaded = true; // Prevent infinite retry loops
                }
            }
        }
        /// <summary>
        /// Saves the complete cache to file with batching optimization.
        /// </summary>
        private void SaveToFile()
        {
            // Retry logic for network storage
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var tempFilePath = _settingsFilePath + ".tmp";
                    var backupPath = _settingsFilePath + ".bak";
                    // Merge changes with the settings already on disk
                    var mergedSettings = new Dictionary<string, Dictionary<string, object?>>();
                    // Load existing settings from disk to preserve other sections
                    if (File.Exists(_settingsFilePath))
                    {
                        try
                        {
                            var existingJson = File.ReadAllText(_settingsFilePath);
                            var existingSettings = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object?>>>(existingJson, _jsonOptions);
                            if (existingSettings != null)
                            {
                                foreach (var kvp in existingSettings)
                                {
                                    mergedSettings[kvp.Key] = kvp.Value;
                                }
                            }
                        }
                        catch (JsonException)
                        {
                            // If existing settings can't be parsed, we'll just write what we have
                        }
                    }
                    // Apply only our dirty categories to the merged settings
                    foreach (var dirtyCategory in _dirtyCategories)
                    {
                        if (_settingsCache.TryGetValue(dirtyCategory, out var categoryValue))
                        {
                            mergedSettings[dirtyCategory] = categoryValue;
                        }
                        else
                        {
                            // A dirty category that is no longer in the cache was removed by a
                            // reset, so it is also removed from the file.
                            _ = mergedSettings.Remove(dirtyCategory);
                        }
                    }
                    var json = JsonSerializer.Serialize(mergedSettings, _jsonOptions);
                    // Write to temp file first with explicit flush
                    using (var stream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(json);
                        writer.Flush();
                        stream.Flush(true); // Force disk flush
                    }
                    // Create backup before moving
                    if (File.Exists(_settingsFilePath))
                    {
                        File.Copy(_settingsFilePath, backupPath, true);
                    }
                    // Atomic move operation
                    File.Move(tempFilePath, _settingsFilePath, true);
                    // Clean up backup after successful operation
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }
                    // Clear dirty flags only after successful write
                    _isDirty = false;
                    _dirtyCategories.Clear();
                    break; // Success, exit retry loop
                }
                catch (Exception)
                {
                    // Up to 3 attempts, with a 50 ms pause between them, so a failed save costs at
                    // most about 100 ms of waiting. The last failure is swallowed.
                    if (attempt < 2)
                    {
                        Thread.Sleep(50); // Brief delay before retry
                    }
                }
            }
        }
        /// <summary>
        /// Marks settings as dirty and schedules auto-save.
        /// </summary>
        private void MarkDirtyAndScheduleSave()
        {
            _isDirty = true;
            // Reset the timer - this will cancel any pending save and schedule a new one
            _ = (_autoSaveTimer?.Change(AutoSaveDelayMs, Timeout.Infinite));
        }
        /// <summary>
        /// Auto-save timer callback for batched writes.
        /// </summary>
        private void AutoSaveCallback(object? state)
        {
            // The timer thread checks _isDirty before taking the lock. A save that is already
            // running, or has just finished, makes this callback return without doing anything.
            if (!_isDirty)
            {
                return;
            }
            _settingsLock.EnterWriteLock();
            try
            {
                SaveToFile();
            }
            finally
            {
                _settingsLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Checks file permissions to ensure we can write to the settings directory.
        /// </summary>
        private void CheckFilePermissions()
        {
            try
            {
                var directory = Path.GetDirectoryName(_settingsFilePath);
                if (directory == null)
                {
                    return;
                }
                // Test write permissions by creating a temporary file
                var testFile = Path.Combine(directory, "permission_test.tmp");
                File.WriteAllText(testFile, "Test");
                File.Delete(testFile);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"CheckFilePermissions failed: {ex}");
            }
        }
        /// <summary>
        /// Creates a backup of corrupted settings file and resets to defaults.
        /// </summary>
        private void CreateBackupAndReset()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var backupPath = _settingsFilePath.Replace(".json", $"_corrupted_{timestamp}.json");
                    File.Copy(_settingsFilePath, backupPath, true);
                    File.Delete(_settingsFilePath);
                    System.Diagnostics.Trace.TraceWarning($"Corrupted settings file backed up to: {backupPath}");
                }
                _settingsCache.Clear();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"CreateBackupAndReset failed: {ex}");
            }
        }
        // Helper methods for DataGrid column settings conversion
        private static Dictionary<string, object?> ConvertColumnSettingsToDict(List<DataGridColumnSettings> columnSettings)
        {
            var dict = new Dictionary<string, object?>();
            foreach (var setting in columnSettings)
            {
                // Spaces and newlines in the header are replaced by marker text, so a header of
                // "Unit Price" gives keys such as "Unit__SPACE__Price_Width". A header that
                // already contains "__SPACE__" gets the same key base as one with a real space,
                // and the later column overwrites the earlier one.
                var keyBase = setting.Header.Replace("\n", "__NEWLINE__").Replace(" ", "__SPACE__");
                dict[keyBase + HeaderSettingSuffix] = setting.Header;
                dict[keyBase + VisibleSettingSuffix] = setting.IsVisible;
                dict[keyBase + DisplayIndexSettingSuffix] = setting.DisplayIndex;
                // Width and UserSized are written only for columns the user resized to a positive
                // width. On load, any column without UserSized gets width 0, so the grid's own
                // sizing is used.
                if (setting.UserSized && setting.Width > 0)
                {
                    dict[keyBase + WidthSettingSuffix] = setting.Width;
                    dict[keyBase + UserSizedSettingSuffix] = true;
                }
            }
            return dict;
        }
        private static List<DataGridColumnSettings> ConvertDictToColumnSettings(Dictionary<string, object?> settingsDict)
        {
            var columnSettings = new Dictionary<string, DataGridColumnSettings>();
            // First pass: extract all headers to identify column names
            foreach (var kvp in settingsDict)
            {
                if (kvp.Key.EndsWith(HeaderSettingSuffix, StringComparison.Ordinal))
                {
                    var keyBase = kvp.Key[..^HeaderSettingSuffix.Length];
                    // Values read through SettingsJsonConverter are a bool, long, double, string,
                    // null or JsonElement. A null header value would throw here, and the caller's
                    // catch then returns an empty list.
                    var headerValue = kvp.Value!.ToString() ?? string.Empty;
                    columnSettings[keyBase] = new DataGridColumnSettings
                    {
                        Header = headerValue
                    };
                }
            }
            // Second pass: assign properties to corresponding columns
            foreach (var setting in settingsDict)
            {
                // A key matches the first suffix in ColumnPropertySuffixes that it ends with.
                // "_Header" keys match none of them and are skipped here, because the first pass
                // already read them.
                var matchingSuffix = ColumnPropertySuffixes.FirstOrDefault(suffix => setting.Key.EndsWith(suffix, StringComparison.Ordinal));
                if (matchingSuffix == null)
                {
                    continue;
                }
                var keyBase = setting.Key[..^matchingSuffix.Length];
                // Property keys with no matching "_Header" entry are ignored, so a column exists
                // only if its header was saved.
                if (!columnSettings.TryGetValue(keyBase, out var column))
                {
                    continue;
                }
                switch (matchingSuffix)
                {
                    case VisibleSettingSuffix:
                        // Convert.ToBoolean and Convert.ToInt32 accept the boxed long, double or
                        // bool that SettingsJsonConverter produces. A value of the wrong kind
                        // throws, and the load returns an empty list.
                        column.IsVisible = Convert.ToBoolean(setting.Value);
                        break;
                    case DisplayIndexSettingSuffix:
                        column.DisplayIndex = Convert.ToInt32(setting.Value);
                        break;
                    case WidthSettingSuffix:
                        column.Width = Convert.ToDouble(setting.Value);
                        break;
                    case UserSizedSettingSuffix:
                        column.UserSized = Convert.ToBoolean(setting.Value);
                        break;
                }
            }
            // Clearing the width of columns that are not user-sized keeps the rule that a stored
            // width only counts together with UserSized true.
            foreach (var column in columnSettings.Values)
            {
                if (!column.UserSized)
                {
                    column.Width = 0;
                }
            }
            return [.. columnSettings.Values];
        }
        private static T ConvertValue<T>(object? value, T defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            // A value that already has the requested type is returned as is. For example, a long
            // stored by the converter needs Convert.ChangeType to become an int.
            if (value is T directValue)
            {
                return directValue;
            }
            // Handle JsonElement conversions
            if (value is JsonElement jsonElement)
            {
                return ConvertJsonElement(jsonElement, defaultValue);
            }
            // Handle string to array conversion
            if (typeof(T) == typeof(string[]))
            {
                if (value is string strValue)
                {
                    // A plain string is split on commas into a string array, so "a,b" becomes
                    // ["a","b"].
                    return (T)(object)strValue.Split(',');
                }
            }
            // DateTime is stored as its tick count and read back as a long
            if (typeof(T) == typeof(DateTime) && value is long ticks)
            {
                return (T)(object)new DateTime(ticks);
            }
            // Basic type conversions
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
        private static T ConvertJsonElement<T>(JsonElement jsonElement, T defaultValue)
        {
            try
            {
                return jsonElement.ValueKind switch
                {
                    JsonValueKind.String => ConvertJsonString(jsonElement, defaultValue),
                    JsonValueKind.Number => ConvertJsonNumber(jsonElement, defaultValue),
                    JsonValueKind.True => (T)(object)true,
                    JsonValueKind.False => (T)(object)false,
                    _ => defaultValue
                };
            }
            catch
            {
                return defaultValue;
            }
        }
        private static T ConvertJsonString<T>(JsonElement jsonElement, T defaultValue)
        {
            var stringValue = jsonElement.GetString();
            if (typeof(T) == typeof(string[]))
            {
                return (T)(object)stringValue?.Split(',')!;
            }
            return (T)Convert.ChangeType(stringValue, typeof(T))!;
        }
        private static T ConvertJsonNumber<T>(JsonElement jsonElement, T defaultValue)
        {
            return typeof(T) switch
            {
                Type t when t == typeof(int) => (T)(object)jsonElement.GetInt32(),
                Type t when t == typeof(long) => (T)(object)jsonElement.GetInt64(),
                Type t when t == typeof(double) => (T)(object)jsonElement.GetDouble(),
                Type t when t == typeof(decimal) => (T)(object)jsonElement.GetDecimal(),
                Type t when t == typeof(float) => (T)(object)(float)jsonElement.GetDouble(),
                Type t when t == typeof(bool) => (T)(object)(jsonElement.GetInt32() != 0),
                Type t when t == typeof(DateTime) => (T)(object)new DateTime(jsonElement.GetInt64()),
                _ => defaultValue
            };
        }
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // Save any pending changes immediately
                SaveImmediately();
                // Remove this instance from the tracking list
                lock (_instanceLock)
                {
                    // Entries are matched by reference, so removing this instance also leaves the
                    // other instances' registrations in place.
                    _ = _activeInstances.RemoveAll(wr => wr.TryGetTarget(out var instance) && ReferenceEquals(instance, this));
                }
                // Dispose resources
                _autoSaveTimer?.Dispose();
                // The cache is cleared only after the final save, because SaveImmediately writes
                // from it.
                _settingsCache.Clear();
            }
            _disposed = true;
        }
    }
    /// <summary>
    /// Custom JSON converter for settings (no encryption).
    /// </summary>
    public class SettingsJsonConverter : JsonConverter<object>
    {
        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType switch
            {
                JsonTokenType.True => true,
                JsonTokenType.False => false,
                JsonTokenType.Number => reader.TryGetInt64(out var longValue) ? longValue : reader.GetDouble(),
                JsonTokenType.String => reader.GetString() ?? string.Empty,
                JsonTokenType.Null => null,
                _ => ReadElement(ref reader)
            };
        }
        private static JsonElement ReadElement(ref Utf8JsonReader reader)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return document.RootElement.Clone();
        }
        public override void Write(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case null:
                    writer.WriteNullValue();
                    break;
                case bool boolValue:
                    writer.WriteBooleanValue(boolValue);
                    break;
                case string stringValue:
                    writer.WriteStringValue(stringValue);
                    break;
                case int intValue:
                    writer.WriteNumberValue(intValue);
                    break;
                case long longValue:
                    writer.WriteNumberValue(longValue);
                    break;
                case double doubleValue:
                    writer.WriteNumberValue(doubleValue);
                    break;
                case float floatValue:
                    writer.WriteNumberValue(floatValue);
                    break;
                case decimal decimalValue:
                    writer.WriteNumberValue(decimalValue);
                    break;
                case DateTime dateTimeValue:
                    // DateTime is stored as its tick count, and ConvertJsonNumber rebuilds it with
                    // new DateTime(ticks). DateTimeKind is not written, so it is not kept.
                    writer.WriteNumberValue(dateTimeValue.Ticks);
                    break;
                case JsonElement jsonElement:
                    jsonElement.WriteTo(writer);
                    break;
                default:
                    // Types not listed above are written as their ToString text and read back only
                    // as a string.
                    writer.WriteStringValue(value.ToString() ?? string.Empty);
                    break;
            }
        }
    }
    /// <summary>
    /// Represents DataGrid column settings with serializable header property.
    /// </summary>
    public class DataGridColumnSettings
    {
        public string Header { get; init; } = string.Empty;
        public bool IsVisible { get; set; } = true;
        public int DisplayIndex { get; set; }
        public double Width { get; set; }
        public bool UserSized { get; set; }
    }
}
