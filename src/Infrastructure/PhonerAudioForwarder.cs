/*
 * Records the sound the computer plays through WASAPI loopback for one call session and streams it
 * to the server as short WAV chunks. Start asks the server to begin the session on a background
 * task and starts capture only after that request succeeds. The capture callback appends raw bytes
 * to a memory buffer, and a 450 ms timer drains that buffer into a WAV and posts it as an "append"
 * action. Stop tears capture down and posts "stop". The capture callback, the timer and Start/Stop
 * all share state through _sync.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure {
    public sealed class PhonerAudioForwarder : IDisposable {
        private readonly object _sync = new();
        private WasapiLoopbackCapture _capture;
        private MemoryStream _buffer;
        private WaveFormat _waveFormat;
        private Timer _flushTimer;
        /// <summary>
        /// Zero means no session, and a positive value is the session being forwarded; BeginCapture
        /// compares it to notice a Stop or a newer Start that ran in between.
        /// </summary>
        private int _activeSessionId;
        /// <summary>
        /// Shared by all instances; a post that takes longer than 4 seconds fails with an
        /// exception.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// The append payload's names already start lowercase, so the camelCase policy sends them
        /// unchanged.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        public bool IsRunning => _activeSessionId > 0;

        public void Start(int sessionId) {
            // Non-positive ids are ignored because zero marks "no session".
            if (sessionId <= 0) return;
            lock (_sync) {
                // Starting the session that is already capturing does nothing; any other running
                // session is stopped first, which posts "stop" for it.
                if (_activeSessionId == sessionId && _capture != null) return;
                StopInternal(sendStop: true);
                _activeSessionId = sessionId;
            }

            _ = Task.Run(async () => {
                try {
                    // Capture begins only after the server accepts "start"; a failed request
                    // throws, and the catch stops this session if it is still the active one.
                    await PostActionAsync("start", sessionId).ConfigureAwait(false);
                    BeginCapture(sessionId);
                } catch (Exception ex) {
                    // Logging errors are swallowed so that Stop still runs.
                    try {
                        Log.Warn("PhonerAudioForwarder start failed: {0}", ex.Message);
                    } catch {
                    }
                    lock (_sync) {
                        if (_activeSessionId == sessionId) StopInternal(sendStop: true);
                    }
                }
            });
        }

        public void Stop() {
            lock (_sync) {
                StopInternal(sendStop: true);
            }
        }

        public void Dispose() {
            Stop();
        }

        private void BeginCapture(int sessionId) {
            lock (_sync) {
                // If Stop or another Start ran while the start request was in flight, the id no
                // longer matches and no capture is created.
                if (_activeSessionId != sessionId) return;
                _buffer = new MemoryStream();
                _capture = CreateCapture();
                _waveFormat = _capture.WaveFormat;
                // Runs on the capture thread and appends bytes in the device's own format under
                // the lock; after StopInternal nulls _buffer, late callbacks are dropped.
                _capture.DataAvailable += (_, e) => {
                    if (e.BytesRecorded <= 0) return;
                    lock (_sync) {
                        var buf = _buffer;
                        if (buf == null) return;
                        buf.Write(e.Buffer, 0, e.BytesRecorded);
                    }
                };
                _capture.RecordingStopped += (_, __) => {
                };
                _capture.StartRecording();
                // The static lambda gets the instance through the state argument; the first tick
                // comes after 450 ms and then repeats every 450 ms.
                _flushTimer = new Timer(static state => ((PhonerAudioForwarder)state).FlushTick(), this,
                    TimeSpan.FromMilliseconds(450), TimeSpan.FromMilliseconds(450));
            }
            try {
                Log.AudioInfo("PhonerAudioForwarder started for session {0}", sessionId);
            } catch {
            }
        }

        private void FlushTick() {
            byte[] wavBytes;
            int sessionId;
            lock (_sync) {
                // Nothing is sent when no session is active, capture is torn down, or no bytes
                // arrived since the last tick.
                if (_activeSessionId <= 0 || _buffer == null || _waveFormat == null || _buffer.Length == 0) return;
                // Each chunk is a standalone WAV with its own header, e.g. 450 ms of 48 kHz stereo
                // 32-bit audio is 48000 × 2 × 4 × 0.45 = 172,800 bytes plus the header.
                wavBytes = BuildWav(_buffer.ToArray(), _waveFormat);
                sessionId = _activeSessionId;
                // Emptied so the next chunk holds only audio recorded after this tick.
                _buffer.SetLength(0);
                _buffer.Position = 0;
            }
            if (wavBytes.Length == 0) return;
            // The post is not awaited, so the timer thread does not wait on the network.
            _ = PostAppendAsync(sessionId, wavBytes);
        }

        /// <summary>
        /// Callers hold _sync. Each teardown step is wrapped on its own so that one failure does
        /// not skip the rest.
        /// </summary>
        private void StopInternal(bool sendStop) {
            var sessionId = _activeSessionId;
            _activeSessionId = 0;
            try {
                _flushTimer?.Dispose();
            } catch {
            }
            _flushTimer = null;
            var capture = _capture;
            _capture = null;
            _ = Task.Run(() => {
                try {
                    capture?.StopRecording();
                } catch {
                }
                try {
                    capture?.Dispose();
                } catch {
                }
            });
            try {
                _buffer?.Dispose();
            } catch {
            }
            _buffer = null;
            _waveFormat = null;
            if (sendStop && sessionId > 0) {
                _ = PostActionAsync("stop", sessionId);
            }
        }

        private static WasapiLoopbackCapture CreateCapture() {
            using var enumerator = new MMDeviceEnumerator();
            // The environment variable takes priority over the config file; either one is matched
            // as a case-insensitive substring of a playback device's name.
            var filterRaw = Environment.GetEnvironmentVariable("WWM_PHONER_CAPTURE_DEVICE");
            if (string.IsNullOrWhiteSpace(filterRaw)) {
                filterRaw = ReadCaptureDeviceFilterFromConfig();
            }
            if (!string.IsNullOrWhiteSpace(filterRaw)) {
                var needle = filterRaw;
                // Only active render endpoints are searched, because loopback records what a
                // playback device plays.
                var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                try {
                    for (var i = 0; i < devices.Count; i++) {
                        using var w = devices[i];
                        if (!w.FriendlyName.Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
                        // A separate device object is fetched by ID because every enumerated one
                        // is disposed; the first match wins.
                        var hit = enumerator.GetDevice(w.ID);
                        try {
                            Log.AudioInfo("Phoner capture device: {0}", w.FriendlyName);
                        } catch {
                        }
                        return new WasapiLoopbackCapture(hit);
                    }
                } finally {
                    for (var i = 0; i < devices.Count; i++) {
                        devices[i].Dispose();
                    }
                }
                try {
                    Log.AudioWarn("Phoner capture filter '{0}' matched no device — using default loopback", needle);
                } catch {
                }
            }
            // With no filter or no match, the default playback device is recorded.
            return new WasapiLoopbackCapture();
        }

        /// <summary>
        /// Returns null when the file, the "audio" section or the key is missing or the JSON can't
        /// be read; a value of " Speakers " comes back as "Speakers".
        /// </summary>
        private static string ReadCaptureDeviceFilterFromConfig() {
            try {
                var path = Path.Combine(AppContext.BaseDirectory, "config", "sound_config.json");
                if (!File.Exists(path)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("audio", out var audio)) return null;
                if (audio.TryGetProperty("phonerCaptureDeviceNameContains", out var v)) {
                    return v.GetString()?.Trim();
                }
            } catch {
            }
            return null;
        }

        private static byte[] BuildWav(byte[] pcm, WaveFormat format) {
            using var ms = new MemoryStream();
            // The writer is disposed before the bytes are copied so its header length fields are
            // already written.
            using (var writer = new WaveFileWriter(ms, format)) {
                writer.Write(pcm, 0, pcm.Length);
            }
            return ms.ToArray();
        }

        private static async Task PostActionAsync(string action, int sessionId) {
            // Action and session id go in the query string with an empty body; a non-success
            // status throws.
            var url = ApiEndpoints.Combine($"phone_phoner_audio.php?action={action}&session_id={sessionId}");
            using var content = new StringContent(string.Empty);
            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        private static async Task PostAppendAsync(int sessionId, byte[] wavBytes) {
            var url = ApiEndpoints.Combine("phone_phoner_audio.php");
            // Append sends a JSON body holding the whole WAV chunk as base64.
            var payload = JsonSerializer.Serialize(new {
                session_id = sessionId,
                action = "append",
                wav_base64 = Convert.ToBase64String(wavBytes)
            }, JsonOpts);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
    }
}
