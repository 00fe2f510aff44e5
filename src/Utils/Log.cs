/*
 * Every call goes through Write, which formats the text, offers it to ServerLogMirror and writes
 * it to the local file only when the mirror is not sending to the server. Before
 * ServerLogMirror.Configure runs, nothing is mirrored, and LocalLogFile drops the line unless it
 * is already enabled. Every failure is swallowed, so logging never throws to its callers.
 */
using System;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Client-Logging: Datei nur bei Master-Lizenz; andere Installationen spiegeln
/// die Zeilen zum Server (siehe <see cref="ServerLogMirror"/>).
/// </summary>
public static class Log
{
    private static bool _initialized;

    public static string AllLogPath => ProgramLogPath;

    public static string ProgramLogPath => LocalLogFile.ResolveProgramPath();

    public static string AudioLogPath => LocalLogFile.ResolveAudioPath();

    /// <summary>Kein separater Launch.log mehr; Launch steht ebenfalls in program.log.</summary>
    public static string LaunchLogPath => string.Empty;

    public static void Initialize(string? baseDirectory = null)
    {
        _ = baseDirectory;
        _initialized = true;
    }

    public static void Info(string message, params object[] args) => Write("INFO", "program", message, args);

    public static void Warn(string message, params object[] args) => Write("WARN", "program", message, args);

    public static void Error(string message, params object[] args) => Write("ERROR", "program", message, args);

    /// <summary>
    /// This overload is chosen over the params one when the second argument is an Exception. The
    /// full ex.ToString(), including the stack trace, is appended after " | Exception: ".
    /// </summary>
    public static void Error(string message, Exception ex) => Write("ERROR", "program", $"{message} | Exception: {ex}");

    public static void AudioInfo(string message, params object[] args) => Write("INFO", "audio", message, args);

    public static void AudioWarn(string message, params object[] args) => Write("WARN", "audio", message, args);

    public static void AudioError(string message, params object[] args) => Write("ERROR", "audio", message, args);

    public static void AudioError(string message, Exception ex) => Write("ERROR", "audio", $"{message} | Exception: {ex}");

    private static void EnsureInitialized()
    {
        if (!_initialized)
        {
            Initialize();
        }
    }

    private static void Write(string level, string category, string message, params object[] args)
    {
        try
        {
            EnsureInitialized();
            // string.Format runs only when arguments are given, so a plain message containing
            // braces is written unchanged. With arguments, a mismatched placeholder throws, and
            // the line is lost silently.
            string text = args != null && args.Length > 0 ? string.Format(message, args) : message;
            ServerLogMirror.Mirror(level, category, text);
            if (!ServerLogMirror.MirrorsToServer)
            {
                LocalLogFile.Append(level, category, text);
            }
        }
        catch
        {
        }
    }
}
