namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Zielwerte für Segment-/Login-Übergänge.
/// </summary>
public static class AudioTransitionConfig
{
    /// <summary>Ausblenden von Quiz-Audio beim Segmentwechsel (ms).</summary>
    public const int SegmentTransitionFadeOutMs = 2000;

    /// <summary>Kurzes Einblenden der Musik beim Segmentwechsel statt hartem Start (ms).</summary>
    public const int SegmentTransitionMusicFadeInMs = 600;

    /// <summary>Ausklang von Einspielern beim Segmentwechsel (ms).</summary>
    public const int OneShotFadeOutOnSegmentTransitionMs = 600;

    /// <summary>Stille am Ende von Musikdateien: unter diesem Peak-Wert wird geschnitten.</summary>
    public const float MusicTrimSilenceThreshold = 0.0035f;

    /// <summary>Min. zusammenhängende Stille am Ende (ms).</summary>
    public const int MusicTrimMinTrailingSilenceMs = 250;

    /// <summary>Rest direkt nach letztem hörbaren Sample stehen lassen (ms).</summary>
    public const int MusicTrimTailPadMs = 60;

    /// <summary>Toleranz für das Loop-Ende vor Track-Ende (ms).</summary>
    public const int MusicLoopEndAdjustToleranceMs = 25;

    /// <summary>Loop-Start darf max. ms gegenüber loopStart* verschoben werden.</summary>
    public const int MusicLoopStartAdjustToleranceMs = 40;

    /// <summary>Stille am Datei-Anfang: unter diesem Peak geschnitten.</summary>
    public const float MusicTrimHeadSilenceThreshold = 0.012f;

    /// <summary>Min. zusammenhängende Stille am Anfang (ms).</summary>
    public const int MusicTrimMinLeadingSilenceMs = 150;

    /// <summary>Min. hörbare Dauer nach Trim — sonst nichts schneiden.</summary>
    public const int MusicTrimMinAudibleHeadMs = 180;

    /// <summary>Rest vor erstem hörbaren Sample (ms).</summary>
    public const int MusicTrimHeadPadMs = 80;

    public static TimeSpan SegmentTransitionFadeOut =>
        TimeSpan.FromMilliseconds(SegmentTransitionFadeOutMs);

    public static TimeSpan OneShotFadeOutOnSegmentTransition =>
        TimeSpan.FromMilliseconds(OneShotFadeOutOnSegmentTransitionMs);

    /// <summary>StartMenu → MainMenu: laufende Musik weich auslaufen lassen.</summary>
    public const int LoginTransitionCrossfadeMs = 250;

    /// <summary>Überblendung vom Spielstart-Jingle zum Zeit-Jingle (ms).</summary>
    public const int FfTimeStartToTimeCrossfadeMs = 250;

    public static TimeSpan LoginTransitionCrossfade =>
        TimeSpan.FromMilliseconds(LoginTransitionCrossfadeMs);

    public static TimeSpan FfTimeStartToTimeCrossfade =>
        TimeSpan.FromMilliseconds(FfTimeStartToTimeCrossfadeMs);
}
