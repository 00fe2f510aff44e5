/*
 * Writes diagnostic lines to local files only after EnableForMasterLicense has switched logging
 * on. Lines with category "audio", in any casing, go to audio.log and all others go to
 * program.log. Both files sit in one base directory that is resolved once and cached.
 */
using System;
using System.Configuration;
using System.IO;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Schreibt lokale Diagnoselogs nur bei gueltiger Haupt-Lizenz (Whitelist-Antwort).
/// </summary>
internal static class LocalLogFile
{
    /// <summary>
    /// Volatile so that a switch-on made on one thread is seen by Append running on others; nothing
    /// in this class switches it off again.
    /// </summary>
    private static volatile bool _enabled;
    private static string? _baseDir;

    /// <summary>Programm-Log (kein audio.*).</summary>
    private static string ProgramPath => Path.Combine(ResolveBaseDir(), "program.log");

    /// <summary>Audio/NAudio/RulesPlayback nur hier.</summary>
    private static string AudioPath => Path.Combine(ResolveBaseDir(), "audio.log");

    public static string ResolveProgramPath() => ProgramPath;

    public static string ResolveAudioPath() => AudioPath;

    public static void EnableForMasterLicense()
    {
        _enabled = true;
        try { Directory.CreateDirectory(ResolveBaseDir()); }
        catch { }
    }

    public static void Append(string level, string category, string message)
    {
        if (!_enabled)
        {
            return;
        }

        try
        {
            string path = string.Equals(category, "audio", StringComparison.OrdinalIgnoreCase)
                ? AudioPath
                : ProgramPath;
            // The folder is created on every call, so writing resumes if it is removed while the
            // program runs.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level.ToUpperInvariant()}] {message}{Environment.NewLine}";
            File.AppendAllText(path, line);
        }
        catch { }
    }

    private static string ResolveBaseDir()
    {
        // The first resolved directory is kept for the life of the process. A trimmed LogDirectory
        // app setting wins over the default, and a failure reading configuration falls through to
        // that default.
        if (!string.IsNullOrWhiteSpace(_baseDir))
        {
            return _baseDir;
        }

        try
        {
            string? configured = ConfigurationManager.AppSettings["LogDirectory"]?.Trim();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                _baseDir = configured;
                return _baseDir;
            }
        }
        catch { }

        _baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WWM", "Logs");
        return _baseDir;
    }
}
