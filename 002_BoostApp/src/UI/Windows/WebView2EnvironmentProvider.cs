using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// One WebView2 environment per user-data folder (under %LOCALAPPDATA%\Boost), shared by every
    /// browser control that names it. A folder whose browser process died is invalidated, so the next
    /// caller gets a new environment.
    /// </summary>
    public static class WebView2EnvironmentProvider
    {
        private static readonly Dictionary<string, Task<CoreWebView2Environment>> Environments = new();
        private static readonly object Gate = new();

        public static Task<CoreWebView2Environment> GetAsync(string folderName)
        {
            lock (Gate)
            {
                if (!Environments.TryGetValue(folderName, out var environment) || environment.IsFaulted || environment.IsCanceled)
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Boost", folderName);
                    environment = CoreWebView2Environment.CreateAsync(null, folder);
                    Environments[folderName] = environment;
                }
                return environment;
            }
        }

        public static void Invalidate(string folderName)
        {
            lock (Gate) Environments.Remove(folderName);
        }
    }
}
