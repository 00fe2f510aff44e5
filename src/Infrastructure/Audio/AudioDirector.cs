/*
 * Sequences the game-show audio: a staged host flow (intro, pre-entrance loop with announcement,
 * entrance), hotseat and lights-down cues, and per-level question music beds, all played through
 * the shared AudioBus. Each public entry point reloads SoundConfig from disk first, so the values
 * read afterwards reflect the current file. The host flow is a small state machine in _hostStage
 * guarded by _hostFlowGate. Background tasks capture _hostToken at start and give up once it
 * changes, so a cancel or a manual entrance makes any pending timed step of an earlier run do
 * nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using WerWirdMillionaer.Presentation;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    public sealed class AudioDirector
    {
        private readonly AudioBus _bus;
        private readonly HostAnnouncementService? _announcement;
        private SoundConfig _cfg = new SoundConfig();

        /// <summary>
        /// Stage moves forward 0→1→2→3→4. It returns to 0 only when the flow task fails while its
        /// token is still current, so once the flow reaches 4 (done or cancelled)
        /// StartHostIntroAsync refuses to run again.
        /// </summary>
        private int _hostStage = 0; // 0 idle, 1 intro, 2 prewait, 3 entrance, 4 done
        /// <summary>
        /// Incremented by every intro start, manual entrance and cancel, and compared against the
        /// copy each background task captured.
        /// </summary>
        private int _hostToken = 0;

        // Applaus-Wahl zwischen 2 Varianten.
        private static readonly Random _applauseRng = new Random();

        /// <summary>
        /// Key of the bed last passed to StartMusicLoop. It is set even when that start threw, with
        /// _bedRunning then left false.
        /// </summary>
        private string? _currentBedKey;
        private bool _bedRunning;
        /// <summary>
        /// Fixed wait after lights_down in PlayLightsDownAsync, independent of the cue's real
        /// length.
        /// </summary>
        private static readonly TimeSpan LightsDownToQuestionBedDelay = TimeSpan.FromMilliseconds(1850);

        /// <summary>
        /// Fallbacks from here on replace config values that are zero or negative, or cue durations
        /// that the bus cannot report.
        /// </summary>
        private static readonly TimeSpan ExactIntroDurationFallback = TimeSpan.FromSeconds(30.0);
        private static readonly TimeSpan IntroFadeFallback = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan EntranceFadeFallback = TimeSpan.FromMilliseconds(260);
        private static readonly TimeSpan TinyFadeIn = TimeSpan.FromMilliseconds(25);
        private static readonly TimeSpan HostEntranceSettleDelay = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan HostEntranceFallback = TimeSpan.FromSeconds(8.0);
        private static readonly TimeSpan HotseatFallback = TimeSpan.FromSeconds(8.0);
        private static readonly TimeSpan LightsDownFallback = TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// PlayLightsDownUntilQuestionBedStartAsync returns this long before lights_down ends, so
        /// the bed can start while the cue is still playing.
        /// </summary>
        private static readonly TimeSpan QuestionBedEarlyOffset = TimeSpan.FromSeconds(7.0);
        private static readonly TimeSpan DefaultBedFadeOut = TimeSpan.FromMilliseconds(120);
        // Lock fuer Host-Flow-Mutationen (Intro, Entrance).
        private readonly SemaphoreSlim _hostFlowGate = new SemaphoreSlim(1, 1);

        public AudioDirector(AudioBus bus, HostAnnouncementService? announcement = null)
        {
            _bus = bus;
            _announcement = announcement;
        }

        public bool HostIsIdle => Volatile.Read(ref _hostStage) == 0;
        public bool HostIntroCompleted => Volatile.Read(ref _hostStage) >= 4;
        public bool HostIsInPre => Volatile.Read(ref _hostStage) == 2;

        public void CancelHostFlowSequence()
        {
            // Bumping the token makes every pending host task fail its token check. Setting stage
            // 4 also makes HostIntroCompleted report true and blocks any later
            // StartHostIntroAsync.
            Interlocked.Increment(ref _hostToken);
            Volatile.Write(ref _hostStage, 4);
        }

        /// <summary>
        /// Laedt die SoundConfig neu von der Platte.
        /// </summary>
        public async Task ReloadConfigAsync()
        {
            var loaded = await SoundConfigLoader.LoadAsync().ConfigureAwait(false);
            // The whole config object is replaced. Code that read _cfg earlier keeps using the old
            // values.
            _cfg = loaded;
        }

        // Host-Intro startet, danach Crossfade ins HOST_PRE, Ansage und automatischer Entrance.
        public async Task StartHostIntroAsync()
        {
            // The gate is held only for the synchronous setup below. The timed steps run in
            // fire-and-forget tasks after it is released, and the entrance step takes the gate
            // again itself.
            await _hostFlowGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Only an idle flow can start. A second call during any later stage returns
                // without touching audio.
                if (_hostStage != 0) return;
                await ReloadConfigAsync().ConfigureAwait(false);
                // Harter Reset aller laufenden Sounds, bevor der Host-Flow neu startet.
                try { _bus.StopAllOneShotSfx(true); } catch { }
                try { _bus.StopLoopingSfx(); } catch { }
                try { _bus.StopMusic(); } catch { }
                try { _bus.StopAmbientOneShot(); } catch { }
                _hostStage = 1;
                var myToken = ++_hostToken;

                // Announcement bereits im Host-Intro vorladen (parallel zum Intro/Applaus).
                var preloadTask = _announcement?.PreloadAsync();

                // Example: with no configured values, the intro is taken as 30 s and the crossfade
                // into HOST_PRE as 900 ms.
                var introDuration = _cfg.Host.IntroDuration > TimeSpan.Zero ? _cfg.Host.IntroDuration : ExactIntroDurationFallback;
                var introToPreFade = _cfg.Host.IntroToPreCrossfade > TimeSpan.Zero ? _cfg.Host.IntroToPreCrossfade : IntroFadeFallback;

                try
                {
                    // The soft start fades in over 25 ms. If it throws, a plain PlayAsync is tried
                    // and any failure is ignored.
                    await _bus.PlayOneShotSoftAsync(_cfg.Host.IntroKey, TinyFadeIn).ConfigureAwait(false);
                }
                catch
                {
                    try { await _bus.PlayAsync(_cfg.Host.IntroKey).ConfigureAwait(false); } catch { }
                }

                // Publikums-Applaus nach konfigurierter Verzoegerung nach Host-Start einblenden.
                {
                    var applauseKey = _cfg.Host.AudienceApplauseKey;
                    // A delay of zero or less falls back to 13 s after the intro starts.
                    var applauseDelay = _cfg.Host.AudienceApplauseDelayMs > 0
                        ? TimeSpan.FromMilliseconds(_cfg.Host.AudienceApplauseDelayMs)
                        : TimeSpan.FromSeconds(13.0);
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(applauseDelay).ConfigureAwait(false);
                            // Skips the applause if the intro already crossfaded to HOST_PRE, or
                            // the flow was cancelled or restarted during the delay.
                            if (_hostStage != 1 || myToken != _hostToken) return;
                            if (!string.IsNullOrWhiteSpace(applauseKey))
                                await _bus.PlayAmbientOneShotAsync(applauseKey, TimeSpan.FromMilliseconds(400)).ConfigureAwait(false);
                        }
                        catch { }
                    });
                }

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Crossfade ins HOST_PRE beginnt introToPreFade vor dem Intro-Ende.
                        var preFadeWait = introDuration - introToPreFade;
                        if (preFadeWait < TimeSpan.Zero) preFadeWait = TimeSpan.Zero;
                        await Task.Delay(preFadeWait).ConfigureAwait(false);

                        if (myToken != _hostToken) return;
                        // The atomic 1→2 switch only succeeds while still in the intro. This is
                        // where the flow enters the stage that TriggerHostEntranceAsync accepts.
                        if (Interlocked.CompareExchange(ref _hostStage, 2, 1) != 1) return; // prewaiting.

                        // Host-PRE-Loopregion mit Crossfade aus dem Manifest, sonst Fallback-Werte.
                        TimeSpan preLoopStart;
                        TimeSpan preLoopEnd;
                        int? preCrossfadeMs;
                        // The manifest region is used only if its end lies after its start.
                        // Otherwise a fixed 31 s–174 s region with a 6000 ms crossfade is used.
                        if (_bus.TryGetLoopRegionWithCrossfade(_cfg.Host.PreKey, out var parsedStart, out var parsedEnd, out var parsedCrossfade) && parsedEnd > parsedStart)
                        {
                            preLoopStart = parsedStart;
                            preLoopEnd = parsedEnd;
                            preCrossfadeMs = parsedCrossfade;
                        }
                        else
                        {
                            var preDur = _bus.GetDuration(_cfg.Host.PreKey);
                            preLoopStart = TimeSpan.FromMilliseconds(31000);
                            preLoopEnd = TimeSpan.FromMilliseconds(174000);
                            preCrossfadeMs = 6000;
                            if (preLoopEnd <= preLoopStart + TimeSpan.FromSeconds(1)) preLoopEnd = preDur;
                        }

                        // Intro-Ende faded direkt ins HOST_PRE.
                        try
                        {
                            // The intro-to-pre fade is passed in whole milliseconds, clamped to
                            // non-negative. If the call throws, the PRE key is started as a plain
                            // loop instead.
                            _bus.StartHostPreEntranceLoop(
                                _cfg.Host.PreKey,
                                preLoopStart, preLoopEnd,
                                1f, preCrossfadeMs,
                                Math.Max(0, (int)introToPreFade.TotalMilliseconds));
                        }
                        catch { try { _bus.StartSfxLoop(_cfg.Host.PreKey); } catch { } }

                        // Intro-One-Shots in den gestarteten Host-PRE ausblenden.
                        try { await _bus.StopAllOneShotSfxSoftAsync(introToPreFade, false).ConfigureAwait(false); } catch { }

                        // Vorladen max. 3s abwarten, dann Announcement starten.
                        if (preloadTask != null)
                        {
                            // WaitAsync throws on the 3 s timeout, and the catch swallows it. The
                            // announcement therefore plays whether or not preloading finished.
                            try { await preloadTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
                        }
                        _announcement?.Play();

                        // Waehrend der Announcement-Segmente wird HOST_PRE geducked, Unduck ueber 800ms.
                        if (_announcement?.IsEnabled == true && _announcement.DurationMs > 0)
                        {
                            var capturedSegs = _announcement.SpeakingSegments;
                            var capturedToken = myToken;
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    if (capturedSegs != null && capturedSegs.Count > 0)
                                    {
                                        // Elapsed is 0 because the task starts right after Play,
                                        // so segment positions count from that moment.
                                        await DuckForSegmentsAsync(capturedSegs!, 0, 400, 800, capturedToken).ConfigureAwait(false);
                                        return;
                                    }
                                    _bus.SetLoopingSfxTargetVolume(0.6f, 400);
                                    _bus.SetAmbientOneShotVolume(0.25f, 400);
                                    _bus.SetAllOneShotVolumes(0.25f, 400);
                                    await Task.Delay(Math.Max(0, _announcement.DurationMs - 400)).ConfigureAwait(false);
                                    _bus.SetLoopingSfxTargetVolume(1f, 800);
                                    _bus.SetAmbientOneShotVolume(1f, 800);
                                    _bus.SetAllOneShotVolumes(1f, 800);
                                }
                                catch { }
                            });
                        }

                        // Auto-Trigger Entrance nach Announcement-Ende + 200ms, sonst nach konfigurierter Zeit.
                        TimeSpan autoTriggerDelay;
                        if (_announcement?.IsEnabled == true && _announcement.DurationMs > 0)
                        {
                            // Example: a 5000 ms announcement triggers the entrance 5.2 s after it
                            // started. Without an announcement, the configured ms or 8 s is used.
                            autoTriggerDelay = TimeSpan.FromMilliseconds(_announcement.DurationMs + 200);
                        }
                        else
                        {
                            autoTriggerDelay = _cfg.Host.PreEntranceAutoTriggerMs > 0
                                ? TimeSpan.FromMilliseconds(_cfg.Host.PreEntranceAutoTriggerMs)
                                : TimeSpan.FromSeconds(8.0);
                        }
                        await Task.Delay(autoTriggerDelay).ConfigureAwait(false);
                        // Checked before and after taking the gate, because a manual entrance or
                        // cancel may have run while this task waited for it.
                        if (_hostStage != 2 || myToken != _hostToken) return;
                        await _hostFlowGate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            if (_hostStage != 2 || myToken != _hostToken) return;
                            _hostStage = 3;
                            // From here the gate stays held through the entrance cue and settle
                            // delay, so other host-flow calls block for that whole time.
                            var preToEntranceFade = _cfg.Host.PreToEntranceCrossfade > TimeSpan.Zero
                                ? _cfg.Host.PreToEntranceCrossfade
                                : EntranceFadeFallback;
                            try { await _bus.PlayOneShotSoftAsync(_cfg.Host.EntranceKey, preToEntranceFade).ConfigureAwait(false); }
                            catch { try { await _bus.PlayAsync(_cfg.Host.EntranceKey).ConfigureAwait(false); } catch { } }
                            // Kurzer Fade-Out auf HOST_PRE, bei Fehler harter Stop.
                            try { await _bus.StopLoopingSfxSoftAsync(preToEntranceFade).ConfigureAwait(false); }
                            catch { try { _bus.StopLoopingSfx(); } catch { } }
                            // Stoppbare One-Shots (Host-Intro) ausblenden.
                            try { _bus.StopStoppableOneShotSfx((int)preToEntranceFade.TotalMilliseconds, false); } catch { }
                            var hostEntranceDur = GetCueDuration(_cfg.Host.EntranceKey, HostEntranceFallback);
                            // GetCueDuration already rejects values of 100 ms or less. Durations
                            // under 250 ms are also replaced by the 8 s fallback.
                            if (hostEntranceDur < TimeSpan.FromMilliseconds(250)) hostEntranceDur = HostEntranceFallback;
                            // Host-Intro-Applaus ueber die Entrance-Dauer abklingen lassen.
                            try { _bus.StopAmbientOneShot((int)hostEntranceDur.TotalMilliseconds); } catch { }
                            try { await Task.Delay(hostEntranceDur + HostEntranceSettleDelay).ConfigureAwait(false); } catch { }
                            // Marks the flow done only if no other call moved the stage or token
                            // meanwhile.
                            if (_hostStage == 3 && myToken == _hostToken) _hostStage = 4;
                            return;
                        }
                        finally { _hostFlowGate.Release(); }
                    }
                    catch { if (_hostToken == myToken) _hostStage = 0; }
                });
            }
            finally { _hostFlowGate.Release(); }
        }

        public async Task TriggerHostEntranceAsync()
        {
            await _hostFlowGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Only valid during the HOST_PRE wait. The new token stops the automatic entrance
                // task and the segment duck loop, and the duck loop then restores volumes.
                if (_hostStage != 2) return;
                await ReloadConfigAsync().ConfigureAwait(false);
                var myToken = ++_hostToken;
                _hostStage = 3;
                var preToEntranceFade = _cfg.Host.PreToEntranceCrossfade > TimeSpan.Zero
                    ? _cfg.Host.PreToEntranceCrossfade
                    : EntranceFadeFallback;
                try { await _bus.PlayOneShotSoftAsync(_cfg.Host.EntranceKey, preToEntranceFade).ConfigureAwait(false); }
                catch { try { await _bus.PlayAsync(_cfg.Host.EntranceKey).ConfigureAwait(false); } catch { } }
                // HOST_PRE mit kurzem Fade stoppen.
                try { await _bus.StopLoopingSfxSoftAsync(preToEntranceFade).ConfigureAwait(false); }
                catch { try { _bus.StopLoopingSfx(); } catch { } }
                // Stoppbare One-Shots (Host-Intro) ausblenden.
                try { _bus.StopStoppableOneShotSfx((int)preToEntranceFade.TotalMilliseconds, false); } catch { }
                var hostEntranceDur = GetCueDuration(_cfg.Host.EntranceKey, HostEntranceFallback);
                if (hostEntranceDur < TimeSpan.FromMilliseconds(250)) hostEntranceDur = HostEntranceFallback;
                try { await Task.Delay(hostEntranceDur + HostEntranceSettleDelay).ConfigureAwait(false); } catch { }
                if (_hostStage == 3 && myToken == _hostToken) _hostStage = 4;
            }
            finally { _hostFlowGate.Release(); }
        }

        public async Task PlayHotseatIntroAsync() { await ReloadConfigAsync().ConfigureAwait(false); await _bus.PlayAsync(_cfg.Ui.HotseatIntroKey).ConfigureAwait(false); }

        /// <summary>
        /// If the hotseat cue fails to start, the method returns at once, with no applause and no
        /// wait.
        /// </summary>
        public async Task PlayHotseatIntroAndWaitAsync()
        {
            await ReloadConfigAsync().ConfigureAwait(false);
            TimeSpan dur;
            try { await _bus.PlayAsync(_cfg.Ui.HotseatIntroKey).ConfigureAwait(false); dur = GetCueDuration(_cfg.Ui.HotseatIntroKey, HotseatFallback); }
            catch { return; }
            // Hotseat-Applaus waehlt aus 2 Varianten.
            try { _ = _bus.PlayAmbientOneShotAsync(_applauseRng.Next(2) == 0 ? "sfx.studio.applause" : "sfx.studio.applause_2", TimeSpan.FromMilliseconds(400)); } catch { }
            // Example: with the 8 s fallback it waits 7200 ms, fades applause over 800 ms and
            // waits those 800 ms. Total time roughly equals the cue. Cues shorter than 800 ms skip
            // the first wait.
            await Task.Delay(Math.Max(0, (int)dur.TotalMilliseconds - 800)).ConfigureAwait(false);
            try { _bus.StopAmbientOneShot(800); } catch { }
            await Task.Delay(800).ConfigureAwait(false);
        }

        // lights_down abspielen, danach kurz bis zum Fragen-Bett warten.
        public async Task PlayLightsDownAsync()
        {
            await ReloadConfigAsync().ConfigureAwait(false);
            // The variant is locked only if PlayAsync did not throw. The presenter accessor may
            // return null, and then nothing is locked.
            try { await _bus.PlayAsync(_cfg.Ui.LightsDownKey).ConfigureAwait(false); WerWirdMillionaer.Utils.GamePresenterAccessor.TryGet()?.LockVariantAtLightsDown(); } catch { }
            try { await Task.Delay(LightsDownToQuestionBedDelay).ConfigureAwait(false); } catch { }
        }

        public async Task PlayLightsDownUntilQuestionBedStartAsync()
        {
            await ReloadConfigAsync().ConfigureAwait(false);
            try
            {
                await _bus.PlayAsync(_cfg.Ui.LightsDownKey).ConfigureAwait(false);
                WerWirdMillionaer.Utils.GamePresenterAccessor.TryGet()?.LockVariantAtLightsDown();
                // Example: with the 10 s fallback it waits 3 s. Any result under 250 ms is raised
                // to 250 ms. Any failure returns early because the catch swallows it.
                var remaining = GetCueDuration(_cfg.Ui.LightsDownKey, LightsDownFallback) - QuestionBedEarlyOffset;
                if (remaining < TimeSpan.FromMilliseconds(250)) remaining = TimeSpan.FromMilliseconds(250);
                await Task.Delay(remaining).ConfigureAwait(false);
            }
            catch { }
        }

        public async Task ShowContestantIfPresentAsync(StableGamePresenter presenter)
        {
            try { presenter.HideContestantOverlayIfShown(); } catch { }
            // Erklaerung im Host-Overlay leeren.
            try { presenter.HostOverlay.ClearExplanation(); } catch { }
            // The two cleanup calls above are guarded, but this call is not, so its exceptions
            // reach the caller.
            await presenter.ShowContestantDuringIntroAsync().ConfigureAwait(false);
        }

        // Kandidaten-Overlay ausblenden und Host-Erklaerung leeren.
        public void HideContestant(StableGamePresenter presenter)
        {
            try { presenter.HideContestantOverlayIfShown(); } catch { }
            try { presenter.HostOverlay.ClearExplanation(); } catch { }
        }

        public async Task<int> GetManualStartFromLevelAsync()
        {
            await ReloadConfigAsync().ConfigureAwait(false);
            return _cfg.Questions.ManualStartFromLevel;
        }

        // Dauer eines Cues aus den Metadaten, sonst Fallback.
        private TimeSpan GetCueDuration(string key, TimeSpan fallback)
        {
            try
            {
                // A reported duration of 100 ms or less, or a throwing lookup, counts as unknown
                // and yields the fallback.
                var d = _bus.GetDuration(key);
                // 0s / unbekannt ist kein Dauer-Evidence - fallback übernimmt.
                if (d > TimeSpan.FromMilliseconds(100)) return d;
            }
            catch { }
            return fallback;
        }

        // Duck-Loop ueber die Sprech-Segmente der Ansage (absolute Positionen in ms).
        // Waehrend eines Segments wird Host-PRE geducked, bei ausreichender Luecke bis zum naechsten wieder gehoben.
        private async Task DuckForSegmentsAsync(IReadOnlyList<(int start, int end)> segments, int elapsedSincePlayMs, int duckFadeMs, int unduckFadeMs, int expectedToken)
        {
            bool ducked = false;
            int cursor = elapsedSincePlayMs; // aktuell abgelaufene Zeit (absolut, ms)
            foreach (var seg in segments)
            {
                var segStart = seg.start;
                var segEnd = seg.end;
                if (segEnd <= cursor) continue; // Segment liegt komplett vor der aktuellen Position.
                // Stops as soon as the flow leaves HOST_PRE or a newer run starts. The final
                // unduck after the loop still runs.
                if (_hostStage != 2 || _hostToken != expectedToken) break;
                // Wartezeit bis zum Start des Segments.
                int waitMs = segStart - cursor;
                if (ducked && waitMs >= 900)
                {
                    // Guard: mindestens 900ms bis zum naechsten Segment \u2192 unduck jetzt.
                    _bus.SetLoopingSfxTargetVolume(1.0f, unduckFadeMs);
                    _bus.SetAmbientOneShotVolume(1.0f, unduckFadeMs);
                    _bus.SetAllOneShotVolumes(1.0f, unduckFadeMs);
                    ducked = false;
                    // Waits only until the next duck must begin, so the duck fade ends right at
                    // the segment start.
                    int unduckWait = Math.Max(0, segStart - duckFadeMs - cursor);
                    if (unduckWait > 0)
                    {
                        await Task.Delay(unduckWait).ConfigureAwait(false);
                        cursor += unduckWait;
                    }
                }
                else if (!ducked)
                {
                    int tinyDelay = Math.Max(0, segStart - duckFadeMs - cursor);
                    if (tinyDelay > 0)
                    {
                        await Task.Delay(tinyDelay).ConfigureAwait(false);
                        cursor += tinyDelay;
                    }
                }

                if (_hostStage != 2 || _hostToken != expectedToken) break;
                if (!ducked)
                {
                    _bus.SetLoopingSfxTargetVolume(0.6f, duckFadeMs);
                    _bus.SetAmbientOneShotVolume(0.25f, duckFadeMs);
                    _bus.SetAllOneShotVolumes(0.25f, duckFadeMs);
                    ducked = true;
                }
                // Warte bis Segment-Ende, um cursor korrekt zu aktualisieren.
                int segWait = Math.Max(0, segEnd - cursor);
                if (segWait > 0)
                {
                    await Task.Delay(segWait).ConfigureAwait(false);
                    cursor += segWait;
                }
                else
                {
                    // The segment end was already passed, so the cursor jumps to it instead of
                    // waiting.
                    cursor = segEnd;
                }
            }
            // Letzter unduck nach dem letzten Segment oder bei Abbruch.
            if (ducked)
            {
                _bus.SetLoopingSfxTargetVolume(1.0f, unduckFadeMs);
                _bus.SetAmbientOneShotVolume(1.0f, unduckFadeMs);
                _bus.SetAllOneShotVolumes(1.0f, unduckFadeMs);
            }
        }

        /// <summary>
        /// A per-level key wins. A blank or missing level entry falls back to DefaultBedKey, and
        /// null means no bed.
        /// </summary>
        private string? ResolveBedKey(int level)
        {
            if (_cfg.Questions.BedByLevel.TryGetValue(level, out var key) && !string.IsNullOrWhiteSpace(key))
                return key;
            if (!string.IsNullOrWhiteSpace(_cfg.Questions.DefaultBedKey))
                return _cfg.Questions.DefaultBedKey;
            return null;
        }

        public async Task StartQuestionBedAsync(int level, bool forceRestart = false)
        {
            await ReloadConfigAsync().ConfigureAwait(false);
            var targetKey = ResolveBedKey(level);
            if (string.IsNullOrWhiteSpace(targetKey)) return;
            // The same bed still running is left alone unless forced. Keys compare
            // case-insensitively.
            if (!forceRestart && _bedRunning && string.Equals(_currentBedKey, targetKey, StringComparison.OrdinalIgnoreCase)) return;

            if (_bedRunning)
            {
                // The soft fade is followed by a hard stop, so music ends even if the fade threw
                // or left it playing.
                try { await _bus.StopMusicSoftAsync(DefaultBedFadeOut).ConfigureAwait(false); } catch { }
                try { _bus.StopMusic(); } catch { }
            }
            var started = false;
            try { _bus.StartMusicLoop(targetKey); started = true; } catch { }
            _currentBedKey = targetKey;
            // Stays false if StartMusicLoop threw, so the next call with the same key tries the
            // start again.
            _bedRunning = started;
        }
    }
}
