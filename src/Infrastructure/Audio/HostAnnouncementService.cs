using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using NAudio.Wave;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Lizenzbezogene Host-Ansage (WAV vom Server): wird im Host-Intro vorgeladen und im Host-PRE
    /// über die Ansage-Spur des <see cref="AudioBus"/> abgespielt. Die Sprechphasen steuern das Ducking.
    /// </summary>
    public sealed class HostAnnouncementService
    {
        // Server route for the announcement WAV; not found among the known routes, so it is an assumption.
        private const string AnnouncementApiPath = "host_announcement.php";

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        private readonly string _licenseSerial;
        private byte[]? _wav;

        public HostAnnouncementService(string licenseSerial)
        {
            _licenseSerial = licenseSerial ?? string.Empty;
        }

        /// <summary>True, sobald eine abspielbare Ansage geladen ist.</summary>
        public bool IsEnabled => _wav != null;

        /// <summary>Länge der geladenen Ansage in Millisekunden (0, wenn keine).</summary>
        public int DurationMs { get; private set; }

        /// <summary>Sprechphasen (StartMs, EndMs) der geladenen Ansage.</summary>
        public IReadOnlyList<(int StartMs, int EndMs)>? SpeakingSegments { get; private set; }

        /// <summary>Lädt die Ansage vom Server; Fehler lassen die Ansage deaktiviert.</summary>
        public async Task PreloadAsync()
        {
            try
            {
                var qs = string.IsNullOrWhiteSpace(_licenseSerial)
                    ? string.Empty
                    : "?license_serial=" + Uri.EscapeDataString(_licenseSerial);
                var bytes = await LicensedHttp.GetBytesAsync(Http, ApiEndpoints.Combine(AnnouncementApiPath + qs))
                    .ConfigureAwait(false);
                if (bytes == null || bytes.Length < 44)
                {
                    _wav = null;
                    DurationMs = 0;
                    SpeakingSegments = null;
                    return;
                }

                using (var reader = new WaveFileReader(new MemoryStream(bytes, false)))
                    DurationMs = (int)reader.TotalTime.TotalMilliseconds;
                SpeakingSegments = WavSpeechAnalyzer.Analyze(bytes);
                _wav = bytes;
            }
            catch (Exception ex)
            {
                _wav = null;
                DurationMs = 0;
                SpeakingSegments = null;
                Log.Info("Host announcement preload failed (non-fatal): {0}", ex.Message);
            }
        }

        /// <summary>Spielt die vorgeladene Ansage ab (no-op, wenn keine geladen ist).</summary>
        public void Play()
        {
            var wav = _wav;
            if (wav == null) return;
            try { AudioBusAccessor.Get().PlayAnnouncementWav(wav); }
            catch (Exception ex) { Log.Info("Host announcement play failed: {0}", ex.Message); }
        }
    }
}
