using System;
using System.IO;

namespace Boost.App.Core.Services
{
    /// <summary>
    /// Resolves the shared (network) data directory at runtime.
    ///
    /// Resolution order: the versioned store root when running from
    /// `<store>/app/<version>/`; then the directory named by a local
    /// `.shared-path` pointer file; otherwise the application's own
    /// directory. The result is cached.
    /// </summary>
    public static class SharedDirectoryProvider
    {
        private const string PointerFileName = ".shared-path";
        /// <summary>
        /// Static and unsynchronized; concurrent first calls may each resolve, but each stores the
        /// same result for the same inputs.
        /// </summary>
        private static string _cachedPath;

        /// <summary>
        /// Pure path math — no filesystem access, no caching — so it's directly
        /// testable. Returns the store root (two directories above a store's
        /// own <c>app/&lt;version&gt;/</c> folder) when <paramref name="baseDirectory"/>
        /// matches that shape, or null otherwise.
        /// </summary>
        public static string ResolveVersionStoreRoot(string baseDirectory)
        {
            var trimmed = baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Only a folder name that parses as a System.Version, for example "1.4" or "2.0.3",
            // counts as a version folder; "v1.4" does not.
            if (!Version.TryParse(Path.GetFileName(trimmed), out _))
            {
                return null;
            }

            var appFolder = Path.GetDirectoryName(trimmed);
            // GetDirectoryName returns null at a root, which means there is no app folder above.
            if (appFolder == null || !Path.GetFileName(appFolder).Equals("app", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return Path.GetDirectoryName(appFolder);
        }

        /// <summary>
        /// Returns the shared data directory, resolved once and then cached.
        /// Use it for shared data files (for example system.db).
        /// </summary>
        public static string GetSharedPath()
        {
            if (_cachedPath != null)
            {
                return _cachedPath;
            }

            var baseDirectory = AppContext.BaseDirectory;

            // Running from a versioned store (<store>/app/<version>/): the
            // store root wins, even over a pointer file.
            var storeRoot = ResolveVersionStoreRoot(baseDirectory);
            // The store root must exist; otherwise resolution falls through to the pointer file.
            if (storeRoot != null && Directory.Exists(storeRoot))
            {
                _cachedPath = storeRoot;
                return _cachedPath;
            }

            // 1) A local pointer file names the shared directory.
            var pointerPath = Path.Combine(baseDirectory, PointerFileName);
            if (File.Exists(pointerPath))
            {
                // Trimmed so a trailing newline in the pointer file does not break
                // Directory.Exists.
                var pointed = File.ReadAllText(pointerPath).Trim();
                // A pointer naming a missing directory is ignored silently and the app directory
                // is used instead.
                if (Directory.Exists(pointed))
                {
                    _cachedPath = pointed;
                    return _cachedPath;
                }
            }

            // 2) Otherwise fall back to the application's own directory.
            _cachedPath = baseDirectory;

            return _cachedPath;
        }

        /// <summary>
        /// Helper method to get the full path to a shared file.
        /// </summary>
        /// <param name="fileName">Name of the file (e.g., "system.db")</param>
        /// <returns>Full path to the shared file</returns>
        public static string GetSharedFilePath(string fileName)
        {
            return Path.Combine(GetSharedPath(), fileName);
        }

        /// <summary>
        /// Helper method to get the full path to a shared directory.
        /// </summary>
        /// <param name="directoryName">Name of the directory (e.g., "logs")</param>
        /// <returns>Full path to the shared directory</returns>
        public static string GetSharedDirectoryPath(string directoryName)
        {
            return Path.Combine(GetSharedPath(), directoryName);
        }

        /// <summary>
        /// Writes the pointer file into <paramref name="appDirectory"/>, naming
        /// <paramref name="sharedPath"/> as the shared directory.
        /// </summary>
        public static void WritePointerFile(string appDirectory, string sharedPath)
        {
            // Overwrites any existing pointer; it is read only on the next GetSharedPath after
            // ResetCache or a restart.
            File.WriteAllText(Path.Combine(appDirectory, PointerFileName), sharedPath);
        }

        /// <summary>
        /// True when the running EXE is a user copy rather than the shared
        /// EXE — either it has its own .shared-path pointer file, or its
        /// parent folder is named ".users".
        /// </summary>
        public static bool IsRunningFromUserCopy()
        {
            var appDirectory = AppContext.BaseDirectory;

            // The file only has to exist for this to return true, even when GetSharedPath would
            // ignore its contents.
            if (File.Exists(Path.Combine(appDirectory, PointerFileName)))
            {
                return true;
            }

            var parentName = Path.GetFileName(
                Path.GetDirectoryName(appDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));

            return parentName != null && parentName.Equals(".users", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets the cached path (mainly for testing purposes)
        /// </summary>
        public static void ResetCache()
        {
            _cachedPath = null;
        }
    }
}
