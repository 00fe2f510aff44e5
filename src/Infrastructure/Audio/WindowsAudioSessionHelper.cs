using System;
using NAudio.CoreAudioApi;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Stellt sicher, dass die Windows-Lautstärkemixer-Session des aktuellen
    /// Prozesses auf dem Standard-Wiedergabegerät nicht stumm und laut genug ist.
    /// </summary>
    internal static class WindowsAudioSessionHelper
    {
        private static bool _restoredOnce;

        /// <summary>
        /// Setzt Mute=false UND Volume ≥ <paramref name="minVolume"/> der
        /// Windows-Mixer-Session für <c>Process.GetCurrentProcess().Id</c>
        /// auf dem Standard-Wiedergabegerät.
        /// </summary>
        public static void EnsureAppAudible(float minVolume = 1.0f)
        {
            if (!OperatingSystem.IsWindows()) return;

            try
            {
                var appPid = System.Diagnostics.Process.GetCurrentProcess().Id;

                using var enumerator = new MMDeviceEnumerator();
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var sessionManager = defaultDevice.AudioSessionManager;
                var sessions = sessionManager.Sessions;

                for (var i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    uint sessionPid;
                    try { sessionPid = session.GetProcessID; }
                    catch { continue; }

                    if ((int)sessionPid != appPid) continue;

                    var vol = session.SimpleAudioVolume;
                    var wasMuted = vol.Mute;
                    var currentVol = vol.Volume;
                    if (vol.Mute) vol.Mute = false;
                    if (vol.Volume < minVolume) vol.Volume = minVolume;

                    // Nur beim ersten Pass oder bei einer Korrektur loggen,
                    // sonst füllt sich das Log
                    if (!_restoredOnce || wasMuted || currentVol < minVolume)
                    {
                        _restoredOnce = true;
                        WerWirdMillionaer.Utils.Log.AudioInfo(
                            "Windows-App-Audio wiederhergestellt (Mute={0}->{1}, Volume={2:P0}->{3:P0})",
                            wasMuted,
                            vol.Mute,
                            currentVol,
                            vol.Volume);
                    }
                    return;
                }

                // Keine Session für diesen Prozess gefunden — Warnung für die Diagnose.
                try
                {
                    WerWirdMillionaer.Utils.Log.AudioWarn(
                        "Windows-App-Audio: keine Session für PID {0} ({1}) auf Standardgerät gefunden",
                        appPid,
                        System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                }
                catch { /* Diagnostik-Log belanglos */ }
            }
            catch (Exception ex)
            {
                try { WerWirdMillionaer.Utils.Log.AudioError("Windows-App-Audio konnte nicht wiederhergestellt werden", ex); }
                catch { /* Logging darf Cleanup nicht blockieren */ }
            }
        }
    }
}
