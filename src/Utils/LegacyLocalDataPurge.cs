/*
 * Deletes four fixed files under the local application data folder: two below "WWM" and two below
 * "WerWirdMillionaer". Each deletion is independent, so a missing or locked file does not stop the
 * others.
 */
using System;
using System.IO;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Entfernt veraltete lokale Dateien (Lizenz, Update-Versuch, Server-Origin).
/// </summary>
internal static class LegacyLocalDataPurge
{
    public static void Run()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        TryDeleteFile(Path.Combine(local, "WWM", "license.dat"));
        TryDeleteFile(Path.Combine(local, "WerWirdMillionaer", "license.dat"));
        TryDeleteFile(Path.Combine(local, "WWM", "update_attempt.json"));
        TryDeleteFile(Path.Combine(local, "WerWirdMillionaer", "server-origin.json"));
    }

    private static void TryDeleteFile(string path)
    {
        // Errors such as access denied or a file in use are swallowed, and the file stays in
        // place.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }
}
