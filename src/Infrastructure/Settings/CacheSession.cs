/*
 * Per-launch cache session: every start gets a fresh session folder under the local app data,
 * which is removed again on exit. Also reports whether an updater process is still running and
 * whether the app is shutting down for an update (then game windows close without a prompt).
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WerWirdMillionaer.Infrastructure.Settings
{
    public static class CacheSession
    {
        // Process names of the separate updater; UpdateCheckService starts WerWirdMillionaer.Updater.exe.
        private static readonly string[] UpdaterProcessNames = { "WerWirdMillionaer.Updater", "Updater" };

        private static readonly string CacheBaseRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WWM", "Cache");

        public static string CurrentSessionRoot { get; private set; } = string.Empty;

        public static string SessionSoundsetsRoot => Path.Combine(CurrentSessionRoot, "Soundsets");

        /// <summary>True while the app is closing itself for an update.</summary>
        public static bool IsUpdateShutdownInProgress { get; set; }

        public static void InitializeNewSession()
        {
            CurrentSessionRoot = Path.Combine(CacheBaseRoot, "session_" + Guid.NewGuid().ToString("N"));
            try { Directory.CreateDirectory(CurrentSessionRoot); } catch { }
        }

        public static bool IsUpdaterRunning()
        {
            foreach (var name in UpdaterProcessNames)
            {
                try
                {
                    var processes = Process.GetProcessesByName(name);
                    var running = processes.Length > 0;
                    foreach (var p in processes)
                        p.Dispose();
                    if (running)
                        return true;
                }
                catch { }
            }

            return false;
        }

        public static void CleanupEverything()
        {
            if (string.IsNullOrWhiteSpace(CurrentSessionRoot))
                return;

            try
            {
                if (Directory.Exists(CurrentSessionRoot))
                    Directory.Delete(CurrentSessionRoot, recursive: true);
            }
            catch { }
        }
    }
}
