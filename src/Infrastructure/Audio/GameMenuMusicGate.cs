namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Startmenü-Hintergrundmusik nur in Login/StartMenu — außerhalb (MainMenu, Quiz) muss sie
/// sofort aus sein.
/// </summary>
internal static class GameMenuMusicGate
{
    private static volatile bool _open;
    private static int _generation;

    public static bool IsOpen => _open;

    /// <summary>StartMenu-Login: neue Session.</summary>
    public static void Open()
    {
        _open = true;
        System.Threading.Interlocked.Increment(ref _generation);
    }

    /// <summary>Sofort beenden — nächster Playback-Versuch bricht ab (Generation).</summary>
    public static void Close()
    {
        _open = false;
        System.Threading.Interlocked.Increment(ref _generation);
    }

    public static bool IsGenerationCurrent(int capturedGeneration) =>
        IsOpen && capturedGeneration == System.Threading.Volatile.Read(in _generation);

    public static int CaptureGeneration() => System.Threading.Volatile.Read(in _generation);
}
