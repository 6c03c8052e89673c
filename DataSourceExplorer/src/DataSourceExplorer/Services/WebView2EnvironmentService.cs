/*
 * Creates one WebView2 environment on first request and returns that same instance to later
 * callers, with browser data stored under a folder computed once when the class initializes. A
 * semaphore serializes the first creation so concurrent callers cannot build two environments.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace DataSourceExplorer.Services
{
    /// <summary>
    /// Provides a shared, lazily-created CoreWebView2Environment for the application.
    /// </summary>
    public static class WebView2EnvironmentService
    {
        private static readonly System.Threading.SemaphoreSlim s_lock = new(1, 1);
        private static CoreWebView2Environment? s_environment;
        private static readonly string s_userDataFolder = GetUserDataFolder();

        public static string UserDataFolder => s_userDataFolder;

        public static async Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            if (s_environment is not null)
                return s_environment;

            // SemaphoreSlim acts as an async lock, since a plain lock cannot be held across await.
            await s_lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-check, because another caller may have finished creating the environment
                // while this one waited.
                if (s_environment is not null)
                    return s_environment;

                Directory.CreateDirectory(UserDataFolder);
                // If creation throws, the field stays null, the finally block still releases the
                // lock, and the next call retries.
                s_environment = await CoreWebView2Environment.CreateAsync(null, UserDataFolder).ConfigureAwait(false);
                return s_environment;
            }
            finally
            {
                s_lock.Release();
            }
        }

        private static string GetUserDataFolder()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData))
            {
                // Falls back to the temp folder when no local application data path is available.
                localAppData = Path.GetTempPath();
            }

            return Path.Combine(localAppData, global::Localization.ResourceStrings.Md(), global::Localization.ResourceStrings.GP(), global::Localization.ResourceStrings.qL());
        }
    }
}
