/*
 * Watches a window's UI thread from a background loop. Each round posts an empty item at Input
 * priority and waits up to 2 seconds for it to run. On a stall it logs one warning, waits for the
 * item, then logs the total wait. The loop ends when the window closes or its dispatcher starts
 * shutting down.
 */
using System.Windows;
using System.Windows.Threading;

namespace WerWirdMillionaer.Utils;

/// <summary>Spur der Spielfenster: meldet im Log, wenn der UI-Thread eines Fensters länger blockiert.</summary>
internal static class GameplayIntentTrace
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(2);

    /// <summary>Prüft jede Sekunde, ob der Dispatcher des Fensters antwortet, bis es geschlossen wird.</summary>
    public static void StartUiHeartbeatMonitor(Window window, string name)
    {
        var dispatcher = window.Dispatcher;
        var closed = false;
        // The flag is set on the UI thread and read by the pool thread below. It is only checked
        // between rounds, so the loop may finish its current round after the window closes.
        window.Closed += (_, _) => closed = true;

        _ = Task.Run(async () =>
        {
            while (!closed && !dispatcher.HasShutdownStarted)
            {
                var started = DateTime.UtcNow;
                // Input priority puts the beat behind queued input and higher-priority work, so
                // its delay approximates how long a key press would wait.
                var beat = dispatcher.InvokeAsync(() => { }, DispatcherPriority.Input).Task;
                if (await Task.WhenAny(beat, Task.Delay(StallThreshold)).ConfigureAwait(false) != beat)
                {
                    Log.Warn("UI heartbeat {0}: dispatcher blocked for more than {1} ms", name, StallThreshold.TotalMilliseconds);
                    // Waiting for the late beat keeps one stall to one pair of warnings. For
                    // example, a 5-second block logs the first warning at about 2 s, then
                    // "answered after" about 5000 ms.
                    await beat.ConfigureAwait(false);
                    Log.Warn("UI heartbeat {0}: dispatcher answered after {1} ms", name, (DateTime.UtcNow - started).TotalMilliseconds);
                }

                // The pause starts after each beat is answered, so a responsive window is checked
                // about once a second.
                await Task.Delay(HeartbeatInterval).ConfigureAwait(false);
            }
        });
    }
}
