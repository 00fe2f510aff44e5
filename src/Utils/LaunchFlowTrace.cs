using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Zeitstempelte, duennpegelige Spuren fuer den Start bis zur ersten Frage.
/// Immer verfuegbar, damit ein Benutzer-Log den letzten sichtbaren Schritt
/// vor einem Hangup benennen kann, ohne Debug/Trace konfigurieren zu muessen.
/// </summary>
internal static class LaunchFlowTrace
{
    private const double UiStallThresholdMs = 2000;
    private static readonly Stopwatch Session = Stopwatch.StartNew();
    private static long _lastUiHeartbeatTicks;
    private static DispatcherTimer? _uiHeartbeatTimer;
    private static long _opSeq;

    /// <summary>Einzelner Ablaufschritt (Info-Level im Launch-Log).</summary>
    public static void Step(string message)
    {
        try { Log.Info("Launch {0} | {1}", message, ThreadContext()); }
        catch { }
    }

    /// <summary>Fehlschlag eines Ablaufschritts, Rethrow durch den Aufrufer.</summary>
    public static void Fail(string stage, Exception ex)
    {
        try { Log.Error("Launch " + stage + " failed", ex); }
        catch { }
    }

    /// <summary>Ein benannter Vorgangslauf startet; die zurueckgegebene Id korreliert BEGIN und END.</summary>
    public static long BeginOperation(string name)
    {
        long id = Interlocked.Increment(ref _opSeq);
        try { Log.Info("Launch BEGIN #{0} {1} | {2}", id, name, ThreadContext()); }
        catch { }
        return id;
    }

    public static void EndOperation(long id, string name)
    {
        try { Log.Info("Launch END #{0} {1} | {2}", id, name, ThreadContext()); }
        catch { }
    }

    public static void EndOperation(long id, string name, Exception ex)
    {
        try { Log.Error($"Launch END #{id} {name} failed", ex); }
        catch { }
    }

    /// <summary>
    /// Herzschlag der UI: liegt seit dem letzten Aufruf mehr als 2s, wird ein
    /// UI-Stillstand mit <c>source</c> protokolliert.
    /// </summary>
    public static void UiHeartbeat(string source)
    {
        long now = Session.ElapsedTicks;
        long last = Interlocked.Read(ref _lastUiHeartbeatTicks);
        if (last > 0)
        {
            double gapMs = (now - last) * 1000.0 / Stopwatch.Frequency;
            if (gapMs > UiStallThresholdMs)
            {
                try { Log.Warn("Launch UI stall {0:F0}ms at {1}", gapMs, source); }
                catch { }
            }
        }
        Interlocked.Exchange(ref _lastUiHeartbeatTicks, now);
    }

    /// <summary>
    /// Startet einen Dispatcher-Timer, der UiHeartbeat alle 750ms aufruft;
    /// ein bereits laufender Timer wird vorher gestoppt.
    /// </summary>
    public static void StartUiHeartbeatMonitor(Window window, string source)
    {
        StopUiHeartbeatMonitor();
        _lastUiHeartbeatTicks = Session.ElapsedTicks;
        var timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(750)
        };
        timer.Tick += (_, _) => UiHeartbeat(source);
        timer.Start();
        _uiHeartbeatTimer = timer;
        Step("UI heartbeat monitor started (" + source + ")");
    }

    public static void StopUiHeartbeatMonitor()
    {
        try
        {
            if (_uiHeartbeatTimer != null)
            {
                _uiHeartbeatTimer.Stop();
                _uiHeartbeatTimer = null;
            }
        }
        catch { }
    }

    /// <summary>Thread-Kontext jedes Schritts: unterscheidet "noch da, blockiert" von "ohne UI".</summary>
    private static string ThreadContext()
    {
        bool ui = false;
        try { ui = Application.Current?.Dispatcher?.CheckAccess() ?? false; }
        catch { }
        return $"t+{Session.ElapsedMilliseconds}ms tid={Environment.CurrentManagedThreadId} ui={ui}";
    }
}
