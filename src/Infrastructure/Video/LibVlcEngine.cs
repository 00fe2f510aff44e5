using System;
using System.IO;
using LibVLCSharp.Shared;

namespace WerWirdMillionaer.Infrastructure.Video;

/// <summary>
/// Singleton LibVLC instance.
/// </summary>
public static class LibVlcEngine
{
    private static LibVLC? _instance;
    private static readonly object InitLock = new();
    private static Exception? _initError;

    public static LibVLC Instance
    {
        get
        {
            if (_instance is not null) return _instance;
            lock (InitLock)
            {
                if (_instance is not null) return _instance;
                if (_initError is not null) throw _initError;
                try
                {
                    EnsureCoreInitialized();
                    _instance = new LibVLC();
                    return _instance;
                }
                catch (Exception ex)
                {
                    _initError = ex;
                    throw;
                }
            }
        }
    }

    /// <summary>Pre-warm LibVLC during idle so the first playlist item doesn't stall on native library loading.</summary>
    public static void TryWarmup()
    {
        try
        {
            _ = Instance; // forces the singleton to construct → first-time dll load
        }
        catch
        {
            // Construction errors will resurface on the next access to Instance.
        }
    }

    private static void EnsureCoreInitialized()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64"),
            Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x86"),
            AppContext.BaseDirectory
        };

        foreach (var dir in candidates)
        {
            if (File.Exists(Path.Combine(dir, "libvlc.dll")))
            {
                Core.Initialize(dir);
                return;
            }
        }

        Core.Initialize();
    }
}
