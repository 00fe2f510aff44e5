using System;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Dauerhafte Spur der Spielregeln-Ansage (Start, Abbruch, Fehler). Sie liegt in
/// <c>audio.log</c> bzw. im Audio-Bereich des Server-Logs.
/// </summary>
internal static class RulesEntryTrace
{
    public static void Step(string message)
    {
        try { Log.AudioInfo("RulesEntry {0}", message); }
        catch { }
    }

    public static void Fail(string stage, Exception ex)
    {
        try { Log.AudioError("RulesEntry " + stage + " failed", ex); }
        catch { }
    }
}
