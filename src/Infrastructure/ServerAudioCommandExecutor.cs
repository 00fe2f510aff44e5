/*
 * Plays a server-sent batch of audio commands on the shared AudioBus, one command at a time in
 * list order. ExecuteAsync drops a batch whose positive sequence number is not newer than the last
 * one run. It then either cancels the running chain or keeps it alive, and waits for each
 * command's DelayMs offset from batch start before dispatching it, first by its flags and then by
 * its key. Long sequences such as the hotseat intro and contestant leaving are awaited inside the
 * loop and so push back later commands, while applause and plain one-shots are started without
 * waiting. The executor remembers which music loop it started or paused so that resume and
 * repeated loop commands can act on it, and static callbacks tell the UI about blackouts, the
 * payout overlay and played keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Infrastructure.Audio;

namespace WerWirdMillionaer.Infrastructure
{
    /// <summary>
    /// Führt Server-Audio-Commands aus.
    /// </summary>
    public sealed class ServerAudioCommandExecutor
    {
        /// <summary>
        /// Keys with dedicated playback paths; each is matched case-insensitively by its own
        /// predicate below.
        /// </summary>
        private const string HostPreEntranceKey = "sfx.host.pre_entrance";
        private const string HostEntranceKey = "sfx.host.entrance";
        private const string HotseatIntroKey = "sfx.intro.hotseat";
        private const string LightsDownKey = "sfx.lightsdown";
        private const string IntroMusicKey = "music.intro";

        /// <summary>
        /// Fade timings for those paths: the 25 ms values give near-instant fade-ins for the intro
        /// and lights-down one-shots, and the 900 ms value both fades out music and fades in the
        /// host pre-entrance sound.
        /// </summary>
        private static readonly TimeSpan IntroTinyFadeIn = TimeSpan.FromMilliseconds(25);
        private static readonly TimeSpan IntroToPreCrossfade = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan PreToEntranceCrossfade = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan ApplauseFadeOut = TimeSpan.FromMilliseconds(600);
        private static readonly TimeSpan LightsDownFadeIn = TimeSpan.FromMilliseconds(25);
        private static readonly TimeSpan LightsDownOverlayFadeOut = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan LoginMusicFadeOut = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Key of the music loop this executor last started; it is cleared whenever the executor
        /// stops music. It is used to skip a repeated identical loop command and to restart music
        /// on resume.
        /// </summary>
        private string _activeMusicLoopKey;
        /// <summary>
        /// Loop key remembered at pause time so that a resume can restart it even if the active key
        /// was cleared in between; it is cleared after any resume.
        /// </summary>
        private string _pausedMusicLoopKey;
        /// <summary>
        /// Highest positive batch sequence already run; -1 lets the first numbered batch through.
        /// </summary>
        private long _lastExecutedSeq = -1;

        /// <summary>
        /// Wartezeit nachdem der Contestant-Leaving-Sound endet, bevor der Kasten erscheint.
        /// </summary>
        private static readonly TimeSpan ContestantLeavingEndBuffer = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Ersatzdauer falls die Sounddauer nicht ermittelt werden kann.
        /// </summary>
        private static readonly TimeSpan ContestantLeavingFallbackDuration = TimeSpan.FromSeconds(9);

        /// <summary>
        /// Wird jedes Mal aufgerufen wenn ein Audio-Key abgespielt wird.
        /// </summary>
        public static Action<string> OnAudioKeyPlayed { get; set; }

        /// <summary>
        /// Fordert den UI-Kasten an (Parameter: Kip ausblenden).
        /// </summary>
        public static Action<bool> OnUiBlackout { get; set; }

        /// <summary>
        /// Wird aufgerufen, bevor der Contestant-Leaving-Sound startet.
        /// </summary>
        public static Action OnContestantLeavingSoundStarted { get; set; }

        /// <summary>
        /// Blendet das Auszahlungs-Overlay aus.
        /// </summary>
        public static Action OnHidePayoutOverlay { get; set; }

        /// <summary>
        /// Führt Audio-Commands des Servers aus (Musik, SFX mit DelayMs, URL-SFX mit Overlay).
        /// </summary>
        public async Task ExecuteAsync(IReadOnlyList<ServerAudioCommand> commands, long stateSeq, CancellationToken ct = default)
        {
            // An empty or null batch returns without recording a sequence number or touching the
            // running chain, so earlier sequences keep playing.
            if (commands == null || commands.Count == 0)
            {
                ReleaseHotseatIntroGateIfIdle();
                return;
            }

            // Duplicate or stale numbered batches are ignored: with last = 5, seq 5 and seq 3
            // return here and seq 6 runs. A sequence of 0 or less bypasses the check and never
            // updates it.
            if (stateSeq > 0 && stateSeq <= _lastExecutedSeq)
                return;

            AudioBus bus;
            try
            {
                // If the bus cannot be obtained, the batch is dropped before its sequence is
                // recorded, so a later batch with the same number can still run.
                bus = AudioBusAccessor.Get();
            }
            catch
            {
                ReleaseHotseatIntroGateIfIdle();
                return;
            }

            // A batch that only hands off to new sounds leaves the previous chain running; any
            // other batch cancels it first.
            if (!ShouldPreserveActiveChain(commands))
                CancelChain();
            // A preserved previous source is not cancelled now. The callback registered below
            // cancels and disposes it once the new chain's token is cancelled, either by the
            // caller's token or by a later CancelChain.
            var previousCts = _chainCts;
            _chainCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var chainCt = _chainCts.Token;
            if (previousCts != null)
                chainCt.Register(() =>
                {
                    try { previousCts.Cancel(); } catch { }
                    try { previousCts.Dispose(); } catch { }
                });

            // The sequence is recorded only after the bus and the chain token are in place.
            if (stateSeq > 0)
                _lastExecutedSeq = stateSeq;

            // DelayMs values are offsets from this clock, not gaps between commands. With delays 0
            // and 1000, if the first command is awaited for 1200 ms, the second starts at once.
            var sequenceClock = Stopwatch.StartNew();
            for (var i = 0; i < commands.Count; i++)
            {
                var cmd = commands[i];
                // A false result means the chain was cancelled while waiting, so the rest of the
                // batch is abandoned.
                if (!await WaitForAbsoluteDelayAsync(cmd.DelayMs, sequenceClock, chainCt).ConfigureAwait(false))
                {
                    ReleaseHotseatIntroGateIfIdle();
                    return;
                }

                // The flags are tested in this fixed order and only the first one set is acted on;
                // a command with StopOverlay and PauseMusic only stops the overlay.
                if (cmd.StopOverlay)
                {
                    var fadeMs = cmd.FadeMs > 0 ? cmd.FadeMs : AudioTransitionConfig.SegmentTransitionFadeOutMs;
                    try { await bus.StopOverlayLoopingSfxSoftAsync(TimeSpan.FromMilliseconds(fadeMs)).ConfigureAwait(false); } catch { }
                }
                else if (cmd.PauseMusic)
                {
                    // The loop key is remembered only if one is known, but the pause is sent
                    // either way.
                    if (!string.IsNullOrWhiteSpace(_activeMusicLoopKey))
                        _pausedMusicLoopKey = _activeMusicLoopKey;
                    try { bus.PauseMusic(); } catch { }
                }
                else if (cmd.ResumeMusic)
                {
                    // Resume fades in over 260 ms unless the command gives a positive FadeMs.
                    var fadeMs = cmd.FadeMs > 0 ? cmd.FadeMs : 260;
                    ApplyResumeMusicCommand(bus, fadeMs);
                }
                else if (cmd.StopApplause)
                {
                    // Applause stops with a 600 ms fade unless FadeMs is positive.
                    var fadeMs = cmd.FadeMs > 0 ? cmd.FadeMs : (int)ApplauseFadeOut.TotalMilliseconds;
                    StopApplauseAmbient(bus, fadeMs);
                }
                else if (cmd.ApplauseLayers is { Length: > 0 })
                {
                    // Applause playback is not awaited, so the batch continues while the layers
                    // play; the applause setting can suppress it entirely.
                    if (GameSettingsLoader.ApplauseEnabled)
                        _ = PlayApplauseLayersAmbientAsync(bus, cmd.ApplauseLayers);
                }
                else if (cmd.ApplauseKeys is { Length: > 0 })
                {
                    if (GameSettingsLoader.ApplauseEnabled)
                        _ = PlayApplauseAmbientAsync(bus, cmd.ApplauseKeys);
                }
                else if (cmd.UiBlackout)
                {
                    // Both blackout notifications are sent, each guarded, so a throwing handler
                    // does not block the other or the batch.
                    try { PostWrongLeavingBlackoutSync.RequestBlackout(cmd.HideKip); } catch { }
                    try { OnUiBlackout?.Invoke(cmd.HideKip); } catch { }
                }
                else if (cmd.HidePayoutOverlay)
                {
                    try { OnHidePayoutOverlay?.Invoke(); } catch { }
                }
                else if (cmd.StopSfxLoop)
                {
                    // StopSfxLoop fades for 600 ms by default, but only when Soft is set;
                    // otherwise the loop stops at once.
                    var fadeMs = cmd.FadeMs > 0 ? cmd.FadeMs : 600;
                    try
                    {
                        if (cmd.Soft)
                            await bus.StopLoopingSfxSoftAsync(TimeSpan.FromMilliseconds(fadeMs)).ConfigureAwait(false);
                        else
                            bus.StopLoopingSfx();
                    }
                    catch { }
                }
                else
                {
                    // The key is trimmed once here and reused by every key check below; a blank
                    // key becomes null.
                    var pendingKey = string.IsNullOrWhiteSpace(cmd.Key) ? null : cmd.Key.Trim();
                    var isWrongAnswerKey = IsWrongAnswerKey(pendingKey);
                    // Marks commands that will reach the SFX-loop branch further down, which fades
                    // the music out itself over LoginMusicFadeOut.
                    var isLoginQuestionSfx = cmd.Loop && !string.IsNullOrWhiteSpace(pendingKey) && (cmd.SfxLoop || IsLoginSfxKey(pendingKey));
                    /// <summary>
                    /// Falsch-Antwort behält die Musik; SFX-Loops (z. B. Login-Fragen) blenden die Musik selbst aus.
                    /// </summary>
                    if (cmd.StopMusic && !isWrongAnswerKey && !isLoginQuestionSfx)
                    {
                        var fadeMs = cmd.FadeMs > 0 ? cmd.FadeMs : 600;
                        try
                        {
                            if (cmd.Soft)
                                await bus.StopMusicSoftAsync(TimeSpan.FromMilliseconds(fadeMs)).ConfigureAwait(false);
                            else
                                bus.StopMusic();
                        }
                        catch { }
                        // The tracked loop is forgotten even if the stop call threw.
                        _activeMusicLoopKey = null;
                    }

                    // A URL takes precedence over the key: when Url is set, the key is never
                    // played, although a StopMusic fade above has already run.
                    if (!string.IsNullOrWhiteSpace(cmd.Url))
                    {
                        // Skipped menu and startup URLs still leave any music stop above in
                        // effect.
                        if (ShouldSkipServerAudioUrl(cmd.Url))
                            continue;

                        try
                        {
                            await bus.PlayRemoteUrlAsync(cmd.Url, cmd.Loop, cmd.StopMusic, cmd.Overlay).ConfigureAwait(false);
                        }
                        catch { }
                        continue;
                    }

                    var key = pendingKey;
                    if (string.IsNullOrWhiteSpace(key))
                        continue;
                    try
                    {
                        // A skipped key produces no OnAudioKeyPlayed callback.
                        if (ShouldSkipServerAudioKey(key))
                            continue;

                        // Fires for every key that gets past the skip list, before its specific
                        // handling and regardless of whether playback later succeeds; handlers may
                        // run on a thread-pool thread because of the ConfigureAwait(false) awaits.
                        OnAudioKeyPlayed?.Invoke(key);

                        /// <summary>
                        /// Contestant-Leaving wird vor der Falsch-Antwort-Logik behandelt.
                        /// </summary>
                        if (IsContestantLeavingKey(key))
                        {
                            await PlayContestantLeavingSequenceAsync(bus, key, chainCt).ConfigureAwait(false);
                            continue;
                        }

                        if (isWrongAnswerKey)
                        {
                            await PlayWrongAnswerAsync(bus, cmd, key, chainCt).ConfigureAwait(false);
                            continue;
                        }

                        // An overlay loop plays on its own channel beside the regular loop; phone
                        // keys sent this way get their volume applied on the overlay channel.
                        if (cmd.Overlay && cmd.Loop)
                        {
                            // Segment transition overlays first fade out running one-shots and the
                            // ambient one-shot.
                            if (IsSegmentTransitionKey(key))
                                PrepareSegmentTransitionAudio(bus);
                            bus.StartOverlaySfxLoop(key);
                            ApplyPhoneLifelineVolume(bus, key, cmd);
                            continue;
                        }

                        if (cmd.CrossfadeSfxLoop && cmd.Loop)
                        {
                            await PlayCrossfadeSfxLoopAsync(bus, key, cmd, chainCt).ConfigureAwait(false);
                            continue;
                        }

                        if (cmd.CrossfadeSfxOneshot)
                        {
                            await PlayCrossfadeSfxOneshotAsync(bus, key, cmd, chainCt).ConfigureAwait(false);
                            continue;
                        }

                        // The coordinator is told only after the pre-entrance playback call
                        // completes; if that call throws, the outer catch swallows it and no
                        // notification is sent.
                        if (IsHostPreEntranceKey(key))
                        {
                            await PlayHostPreEntranceAsync(bus, cmd, chainCt).ConfigureAwait(false);
                            HostIntroAudioCoordinator.Instance.OnPreEntranceStarted(bus);
                            continue;
                        }
                        if (IsHostEntranceKey(key))
                        {
                            // The coordinator may refuse a server-triggered entrance, in which
                            // case the key is dropped.
                            if (HostIntroAudioCoordinator.Instance.ShouldIgnoreServerEntrance())
                                continue;
                            await HostIntroAudioCoordinator.Instance.PlayEntranceAsync(bus, chainCt).ConfigureAwait(false);
                            continue;
                        }

                        if (IsIntroMusicKey(key))
                        {
                            await PlayHostIntroOneShotAsync(bus, chainCt).ConfigureAwait(false);
                            continue;
                        }

                        // Phone loops not sent as overlays run on the regular SFX loop channel
                        // with a 0.95 default volume.
                        if (IsPhoneLifelineLoopKey(key) && cmd.Loop)
                        {
                            bus.StartSfxLoop(key);
                            ApplyPhoneLifelineVolume(bus, key, cmd);
                            continue;
                        }

                        if (IsAudienceLifelineLoopKey(key) && cmd.Loop)
                        {
                            if (cmd.CrossfadeSfxLoop)
                                await PlayCrossfadeSfxLoopAsync(bus, key, cmd, chainCt).ConfigureAwait(false);
                            else
                                bus.StartSfxLoop(key);
                            ApplyAudienceLifelineVolume(bus, key, cmd);
                            continue;
                        }

                        // Any other SFX loop, and login question keys sent with Loop, fade the
                        // music out over 500 ms before starting, and the music loop is forgotten.
                        if ((cmd.SfxLoop || IsLoginSfxKey(key)) && cmd.Loop)
                        {
                            /// <summary>
                            /// Musik soft-ausblenden, dann SFX-Schleife starten.
                            /// </summary>
                            try
                            {
                                await bus.StopMusicSoftAsync(LoginMusicFadeOut).ConfigureAwait(false);
                            }
                            catch { }
                            _activeMusicLoopKey = null;

                            bus.StartSfxLoop(key);
                            continue;
                        }

                        // Any remaining looping key is treated as a music loop.
                        if (cmd.Loop)
                        {
                            // A repeat of the currently playing, unpaused loop is ignored so it
                            // does not restart from the beginning.
                            if (ShouldSkipRedundantMusicLoop(bus, key))
                                continue;

                            // A segment handoff preloads the key and awaits the bus's handoff
                            // start; a plain loop start is not awaited.
                            if (cmd.SegmentHandoff)
                            {
                                bus.PreloadSfx(key);
                                await bus.StartMusicLoopAsync(key, segmentTransitionHandoff: true).ConfigureAwait(false);
                            }
                            else
                                bus.StartMusicLoop(key);
                            // Recorded so that later resume and redundancy checks know which loop
                            // is playing.
                            _activeMusicLoopKey = key;
                            continue;
                        }

                        /// <summary>
                        /// Hotseat-Intro: Applaus folgt im Server-Bundle direkt nach sfx.intro.hotseat.
                        /// </summary>
                        if (IsHotseatIntroKey(key))
                        {
                            // If the next command carries applause at the same DelayMs, it is
                            // taken here and played with the intro.
                            var applauseKeys = TryTakePairedApplause(commands, i, cmd.DelayMs, out var layers, out var skipApplause);
                            await PlayHotseatIntroSequenceAsync(bus, applauseKeys, layers, chainCt).ConfigureAwait(false);
                            // Advancing the index skips the consumed applause command. With the
                            // intro at index 3 and applause at index 4, skip is 1, so the loop
                            // continues at index 5.
                            i += skipApplause;
                            continue;
                        }

                        // A standalone applause key uses the single-key path, which fades in over
                        // 400 ms.
                        if (IsApplauseKey(key))
                        {
                            if (!GameSettingsLoader.ApplauseEnabled)
                                continue;
                            _ = PlayApplauseAmbientAsync(bus, new[] { key });
                            continue;
                        }

                        // Lights down is awaited, so later commands in the batch wait until its
                        // start call returns.
                        if (IsLightsDownKey(key))
                        {
                            await PlayLightsDownAsync(bus, cmd).ConfigureAwait(false);
                            continue;
                        }

                        // Login-level resolve keys crossfade out of the running SFX loop; the
                        // music is stopped afterwards only if StopMusic is set.
                        if (cmd.CrossfadeSfxOneshot || IsLoginLevelResolveKey(key))
                        {
                            await PlayResolveSfxFromLoginLoopAsync(bus, key, cmd.StopMusic).ConfigureAwait(false);
                            if (cmd.StopMusic)
                                _activeMusicLoopKey = null;
                            continue;
                        }

                        // Any other key is a one-shot started on a worker task, so the batch does
                        // not wait for it.
                        PlayOneShotFireAndForget(bus, key);
                    }
                    catch { }
                }
            }

            ReleaseHotseatIntroGateIfIdle();
        }

        /// <summary>
        /// Returns true only when the batch starts at least one handoff-type sound and contains no
        /// stop, blackout or payout-hide command. An overlay-loop-only batch keeps the previous
        /// chain; the same batch with StopMusic cancels it.
        /// </summary>
        private static bool ShouldPreserveActiveChain(IReadOnlyList<ServerAudioCommand> commands)
        {
            var hasStopOrBlackout = false;
            var hasPlayHandoff = false;
            foreach (var cmd in commands)
            {
                if (cmd.StopSfxLoop
                    || cmd.StopMusic
                    || cmd.StopApplause
                    || cmd.UiBlackout
                    || cmd.HidePayoutOverlay)
                    hasStopOrBlackout = true;

                // A plain SfxLoop counts as a handoff only for phone or audience lifeline bed
                // keys.
                if (cmd.CrossfadeSfxLoop
                    || cmd.CrossfadeSfxOneshot
                    || (cmd.Overlay && cmd.Loop)
                    || (cmd.SfxLoop && cmd.Loop && IsLifelineBedLoopKey((cmd.Key ?? string.Empty).Trim()))
                    || !string.IsNullOrWhiteSpace(cmd.Url))
                    hasPlayHandoff = true;
            }

            return hasPlayHandoff && !hasStopOrBlackout;
        }

        /// <summary>
        /// Cancels the chain and forgets the sequence number and music keys, so the next batch with
        /// any sequence runs; the hotseat coordinator is reset as well.
        /// </summary>
        public void Reset()
        {
            CancelChain();
            _lastExecutedSeq = -1;
            _activeMusicLoopKey = null;
            _pausedMusicLoopKey = null;
            HotseatIntroAudioCoordinator.Instance.Reset();
        }

        /// <summary>
        /// Bricht die aktuelle Audio-Kette ab.
        /// </summary>
        private void CancelChain()
        {
            // Cancel comes before Dispose so awaiting delays observe cancellation; failures of
            // either are ignored.
            try { _chainCts?.Cancel(); } catch { }
            try { _chainCts?.Dispose(); } catch { }
            _chainCts = null;
        }

        /// <summary>
        /// Source for the running chain, linked to the caller's token; it is replaced on every
        /// batch that gets past the checks and nulled by CancelChain.
        /// </summary>
        private CancellationTokenSource _chainCts;

        /// <summary>
        /// Waits until the batch clock reaches delayMs. It returns true immediately for zero,
        /// negative or already passed offsets, and false if the token is or becomes cancelled.
        /// </summary>
        private static async Task<bool> WaitForAbsoluteDelayAsync(int delayMs, Stopwatch sequenceClock, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return false;

            if (delayMs <= 0)
                return true;

            var remainingMs = delayMs - sequenceClock.ElapsedMilliseconds;
            if (remainingMs <= 0)
                return true;

            try
            {
                // The remaining time is clamped to int.MaxValue because Task.Delay takes an int
                // millisecond count.
                await Task.Delay(remainingMs > int.MaxValue ? int.MaxValue : (int)remainingMs, ct).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Without a usable loop region from the bus, a plain loop start is used.
        /// </summary>
        private static async Task PlayCrossfadeSfxLoopAsync(AudioBus bus, string key, ServerAudioCommand cmd, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return;

            var fade = TimeSpan.FromMilliseconds(cmd.FadeMs > 0 ? cmd.FadeMs : 260);
            // Volume outside (0, 1] falls back to full volume; fade defaults to 260 ms.
            var targetVolume = cmd.Volume > 0f && cmd.Volume <= 1f ? cmd.Volume : 1f;
            // A region is used only when its end lies after its start.
            if (bus.TryGetLoopRegionWithCrossfade(key, out var start, out var end, out var crossfadeMs)
                && end > start)
            {
                await bus.CrossfadeToLoopingSfxAsync(key, start, end, fade, targetVolume, true, crossfadeMs).ConfigureAwait(false);
                return;
            }

            bus.StartSfxLoop(key);
        }

        /// <summary>
        /// For the audience result key, the UI coordinator is notified before the crossfade and
        /// again after it completes; if the crossfade throws, the second notice is not sent and the
        /// exception reaches the caller's catch.
        /// </summary>
        private static async Task PlayCrossfadeSfxOneshotAsync(AudioBus bus, string key, ServerAudioCommand cmd, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return;

            if (IsAudienceResultKey(key))
                AudienceLifelineUiCoordinator.Instance.NotifyResultSoundStarted();

            var fade = TimeSpan.FromMilliseconds(cmd.FadeMs > 0 ? cmd.FadeMs : 260);
            await bus.CrossfadeLoopingSfxToRevealSfxAsync(key, fade).ConfigureAwait(false);

            if (IsAudienceResultKey(key))
                AudienceLifelineUiCoordinator.Instance.NotifyResultAnimationCompleted();
        }

        /// <summary>
        /// A paused bus is simply resumed. Otherwise, if no music loop is active, the tracked or
        /// paused key is restarted without a fade; the paused key is always cleared.
        /// </summary>
        private void ApplyResumeMusicCommand(AudioBus bus, int resumeFadeMs)
        {
            try
            {
                if (bus.IsMusicPaused())
                {
                    bus.ResumeMusic(resumeFadeMs);
                    _pausedMusicLoopKey = null;
                    return;
                }

                // The active key wins over the paused one when both are set.
                var loopToRestore = _activeMusicLoopKey ?? _pausedMusicLoopKey;
                if (!bus.IsMusicLoopActive() && !string.IsNullOrWhiteSpace(loopToRestore))
                {
                    bus.StartMusicLoop(loopToRestore);
                    _activeMusicLoopKey = loopToRestore;
                }

                _pausedMusicLoopKey = null;
            }
            catch { }
        }

        /// <summary>
        /// These predicates compare case-insensitively and expect a non-null key; callers reach the
        /// StartsWith ones only after a blank check.
        /// </summary>
        private static bool IsApplauseKey(string key) =>
            key.StartsWith("sfx.studio.applause", StringComparison.OrdinalIgnoreCase);

        private static bool IsIntroMusicKey(string key) =>
            string.Equals(key, IntroMusicKey, StringComparison.OrdinalIgnoreCase);

        private static bool IsLoginSfxKey(string key) =>
            key.StartsWith("sfx.question.login.level_", StringComparison.OrdinalIgnoreCase);

        private static bool IsPhoneLifelineLoopKey(string key) =>
            string.Equals(key, "sfx.lifeline.phone.call", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "sfx.lifeline.phone.dial", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "sfx.lifeline.phone.time", StringComparison.OrdinalIgnoreCase);

        private static bool IsAudienceLifelineLoopKey(string key) =>
            string.Equals(key, "sfx.lifeline.audience.read", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "sfx.lifeline.audience.vote", StringComparison.OrdinalIgnoreCase);

        private static bool IsAudienceResultKey(string key) =>
            string.Equals(key, "sfx.lifeline.audience.result", StringComparison.OrdinalIgnoreCase);

        private static bool IsLifelineBedLoopKey(string key) =>
            IsPhoneLifelineLoopKey(key) || IsAudienceLifelineLoopKey(key);

        /// <summary>
        /// Only phone lifeline keys are affected; a Volume outside (0, 1] falls back to 0.95.
        /// </summary>
        private static void ApplyPhoneLifelineVolume(AudioBus bus, string key, ServerAudioCommand cmd)
        {
            if (!IsPhoneLifelineLoopKey(key))
                return;

            var targetVolume = cmd.Volume > 0f && cmd.Volume <= 1f ? cmd.Volume : 0.95f;
            try
            {
                // The target channel follows how the loop was started: overlay for Overlay with
                // Loop, regular otherwise.
                if (cmd.Overlay && cmd.Loop)
                    bus.SetOverlayLoopingSfxTargetVolume(targetVolume);
                else
                    bus.SetLoopingSfxTargetVolume(targetVolume);
            }
            catch { }
        }

        private static void ApplyAudienceLifelineVolume(AudioBus bus, string key, ServerAudioCommand cmd)
        {
            if (!IsAudienceLifelineLoopKey(key))
                return;

            // Audience beds default to 0.72 when no valid Volume is given.
            var targetVolume = cmd.Volume > 0f && cmd.Volume <= 1f ? cmd.Volume : 0.72f;
            try { bus.SetLoopingSfxTargetVolume(targetVolume); } catch { }
        }

        private static bool IsHostPreEntranceKey(string key) =>
            string.Equals(key, HostPreEntranceKey, StringComparison.OrdinalIgnoreCase);

        private static bool IsHostEntranceKey(string key) =>
            string.Equals(key, HostEntranceKey, StringComparison.OrdinalIgnoreCase);

        private static bool IsHotseatIntroKey(string key) =>
            string.Equals(key, HotseatIntroKey, StringComparison.OrdinalIgnoreCase);

        private static bool CommandsIncludeHotseatIntro(IReadOnlyList<ServerAudioCommand> commands)
        {
            foreach (var cmd in commands)
            {
                var key = (cmd.Key ?? string.Empty).Trim();
                if (IsHotseatIntroKey(key))
                    return true;
            }

            return false;
        }

        private static void ReleaseHotseatIntroGateIfIdle()
        {
        }

        private static bool IsLightsDownKey(string key) =>
            string.Equals(key, LightsDownKey, StringComparison.OrdinalIgnoreCase);

        private static bool IsSegmentTransitionKey(string key) =>
            key.StartsWith("sfx.segment.transition.", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs before an overlay segment transition loop, fading out one-shots and the ambient
        /// one-shot over the configured times while leaving output running.
        /// </summary>
        private static void PrepareSegmentTransitionAudio(AudioBus bus)
        {
            var oneShotFade = AudioTransitionConfig.OneShotFadeOutOnSegmentTransition;
            try { bus.StopAllOneShotSfxSoftAsync(oneShotFade, flushOutputIfNoMusic: false); } catch { }
            try { bus.StopAmbientOneShot(AudioTransitionConfig.OneShotFadeOutOnSegmentTransitionMs); } catch { }
        }

        /// <summary>
        /// Matches every wrong-answer level; which levels crossfade is decided by
        /// IsLoginLevelResolveKey.
        /// </summary>
        private static bool IsWrongAnswerKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            return key.StartsWith("sfx.question.wrong.level_", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsContestantLeavingKey(string key) =>
            string.Equals(key, "sfx.game.contestant_leaving", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Spielt den Contestant-Leaving-Sound vollständig ab
        /// und zeigt erst danach den UI-Kasten.
        /// </summary>
        private static async Task PlayContestantLeavingSequenceAsync(AudioBus bus, string key, CancellationToken ct)
        {
            // The start callback fires before the duration is resolved or the sound is played.
            try { OnContestantLeavingSoundStarted?.Invoke(); } catch { }

            TimeSpan duration;
            try
            {
                // The bus returns the key's duration, with 9 s used when it cannot be determined.
                duration = await bus.ResolveDurationAsync(key, ContestantLeavingFallbackDuration).ConfigureAwait(false);
            }
            catch
            {
                duration = ContestantLeavingFallbackDuration;
            }

            // A zero or negative result also falls back to 9 s.
            if (duration <= TimeSpan.Zero)
                duration = ContestantLeavingFallbackDuration;

            // The clock starts before PlayAsync, so time spent inside that call counts toward the
            // duration.
            var playbackClock = Stopwatch.StartNew();
            try
            {
                try
                {
                    await bus.PlayAsync(key).ConfigureAwait(false);
                }
                catch { /* Sound nicht verfügbar — weiter mit Fallback-Verzögerung */ }

                // The waits use CancellationToken.None, so a chain cancel does not shorten the
                // sequence: the blackout always comes after the sound's full length plus 200 ms.
                await WaitUntilPlaybackElapsedAsync(duration, playbackClock, CancellationToken.None)
                    .ConfigureAwait(false);

                // Kurze Wartezeit, damit Sound vollständig ausklingt
                await Task.Delay(ContestantLeavingEndBuffer, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Even on cancellation, the rest of the duration and the buffer are still waited
                // out before the blackout.
                var remaining = duration - playbackClock.Elapsed;
                if (remaining > TimeSpan.Zero)
                    await Task.Delay(remaining, CancellationToken.None).ConfigureAwait(false);
                await Task.Delay(ContestantLeavingEndBuffer, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Any other failure waits the full duration plus buffer from now, regardless of
                // time already elapsed; with the 9 s fallback the blackout follows about 9.2 s
                // later.
                await Task.Delay(duration + ContestantLeavingEndBuffer, CancellationToken.None).ConfigureAwait(false);
            }

            /// <summary>
            /// jetzt UI-Kasten anzeigen.
            /// </summary>
            try { PostWrongLeavingBlackoutSync.RequestBlackout(true); } catch { }
            try { OnUiBlackout?.Invoke(true); } catch { }
        }

        /// <summary>
        /// Wrong answers at level 6 and above crossfade out of the login loop. Lower levels cut the
        /// SFX loop, optionally cut music without a fade, then play the key. This is where
        /// StopMusic takes effect for wrong answers, since the general music stop excludes them.
        /// </summary>
        private async Task PlayWrongAnswerAsync(AudioBus bus, ServerAudioCommand cmd, string trimmedKey, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return;

            if (IsLoginLevelResolveKey(trimmedKey))
            {
                await PlayResolveSfxFromLoginLoopAsync(bus, trimmedKey, cmd.StopMusic).ConfigureAwait(false);
                if (cmd.StopMusic)
                    _activeMusicLoopKey = null;
                return;
            }

            try { bus.StopLoopingSfx(); } catch { }

            if (cmd.StopMusic)
            {
                try { bus.StopMusic(); } catch { }
                _activeMusicLoopKey = null;
            }

            try
            {
                await bus.PlayAsync(trimmedKey).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Crossfades the running SFX loop into the key; if that throws, it hard-stops the loop and
        /// plays the key. Music is stopped afterwards only when requested.
        /// </summary>
        private static async Task PlayResolveSfxFromLoginLoopAsync(AudioBus bus, string key, bool stopMusic)
        {
            var fade = AudioTransitionConfig.LoginTransitionCrossfade;
            try
            {
                await bus.CrossfadeLoopingSfxToRevealSfxAsync(key, fade).ConfigureAwait(false);
            }
            catch
            {
                try { bus.StopLoopingSfx(); } catch { }
                try { await bus.PlayAsync(key).ConfigureAwait(false); } catch { }
            }

            if (stopMusic)
            {
                try { bus.StopMusic(); } catch { }
            }
        }

        /// <summary>
        /// True for correct or wrong keys whose numeric suffix is 6 or more: "level_6" and
        /// "level_06" match, "level_5" does not, and a non-numeric suffix such as "level_x" fails
        /// TryParse and does not match.
        /// </summary>
        private static bool IsLoginLevelResolveKey(string key)
        {
            if (key.StartsWith("sfx.question.correct.level_", StringComparison.OrdinalIgnoreCase))
            {
                var suffix = key["sfx.question.correct.level_".Length..];
                return int.TryParse(suffix, out var level) && level >= 6;
            }

            if (key.StartsWith("sfx.question.wrong.level_", StringComparison.OrdinalIgnoreCase))
            {
                var suffix = key["sfx.question.wrong.level_".Length..];
                return int.TryParse(suffix, out var level) && level >= 6;
            }

            return false;
        }

        /// <summary>
        /// Looks only at the immediately following command and pairs it only when it has exactly
        /// the same DelayMs. Layers win over key lists, which win over a single applause key; skip
        /// is 1 whenever something was taken.
        /// </summary>
        private static string[] TryTakePairedApplause(IReadOnlyList<ServerAudioCommand> commands, int index, int delayMs, out ApplauseLayerModel[] layers, out int skip)
        {
            skip = 0;
            layers = null;
            // Nothing follows the intro, so there is nothing to pair.
            if (index + 1 >= commands.Count)
                return null;

            var next = commands[index + 1];
            if (next.DelayMs != delayMs)
                return null;

            if (next.ApplauseLayers is { Length: > 0 })
            {
                skip = 1;
                layers = next.ApplauseLayers;
                return null;
            }

            if (next.ApplauseKeys is { Length: > 0 })
            {
                skip = 1;
                return next.ApplauseKeys;
            }

            var nextKey = string.IsNullOrWhiteSpace(next.Key) ? null : next.Key.Trim();
            if (string.IsNullOrWhiteSpace(nextKey) || !IsApplauseKey(nextKey))
                return null;

            skip = 1;
            return new[] { nextKey };
        }

        /// <summary>
        /// Starts any paired applause without waiting for it, plays the intro, then waits out the
        /// intro's duration. The chain is blocked for the intro's full length, and the
        /// coordinator's finished call runs in the finally even on failure.
        /// </summary>
        private static async Task PlayHotseatIntroSequenceAsync(AudioBus bus, string[] applauseKeys, ApplauseLayerModel[] applauseLayers, CancellationToken ct)
        {
            HotseatIntroAudioCoordinator.Instance.OnSequenceStarted();
            var playbackClock = Stopwatch.StartNew();
            try
            {
                if (applauseLayers is { Length: > 0 } && GameSettingsLoader.ApplauseEnabled)
                    _ = PlayApplauseLayersAmbientAsync(bus, applauseLayers);
                else if (applauseKeys is { Length: > 0 } && GameSettingsLoader.ApplauseEnabled)
                    _ = PlayApplauseAmbientAsync(bus, applauseKeys);
                try { await bus.PlayAsync(HotseatIntroKey).ConfigureAwait(false); } catch { }
                // The duration is resolved after PlayAsync, but the clock started earlier, so the
                // wait still ends relative to the intro's start; 10 s is the fallback for an
                // unknown or non-positive duration.
                var duration = await bus.ResolveDurationAsync(HotseatIntroKey, TimeSpan.FromSeconds(10d)).ConfigureAwait(false);
                if (duration <= TimeSpan.Zero)
                    duration = TimeSpan.FromSeconds(10d);

                await WaitForHotseatIntroPlaybackAsync(bus, duration, playbackClock, ct).ConfigureAwait(false);
            }
            finally
            {
                HotseatIntroAudioCoordinator.Instance.OnSequenceFinished();
            }
        }

        /// <summary>
        /// Fades the applause over 800 ms so it ends with the intro: with a 10 s intro the fade
        /// starts at 9.2 s. Intros of 800 ms or less stop applause with a 600 ms fade after the
        /// intro instead.
        /// </summary>
        private static async Task WaitForHotseatIntroPlaybackAsync(AudioBus bus, TimeSpan duration, Stopwatch playbackClock, CancellationToken ct)
        {
            const int applauseFadeMs = 800;
            var applauseFadeStart = duration - TimeSpan.FromMilliseconds(applauseFadeMs);
            try
            {
                if (applauseFadeStart > TimeSpan.Zero)
                {
                    await WaitUntilPlaybackElapsedAsync(applauseFadeStart, playbackClock, ct).ConfigureAwait(false);
                    StopApplauseAmbient(bus, applauseFadeMs);
                    // After the fade starts, the final wait ignores cancellation, so the method
                    // still returns only when the intro has ended.
                    await WaitUntilPlaybackElapsedAsync(duration, playbackClock, CancellationToken.None).ConfigureAwait(false);
                    return;
                }

                await WaitUntilPlaybackElapsedAsync(duration, playbackClock, ct).ConfigureAwait(false);
                StopApplauseAmbient(bus, 600);
            }
            catch (OperationCanceledException)
            {
                // A cancel does not cut the intro short: the rest of its duration is waited out
                // before the applause fades over 600 ms.
                var remaining = duration - playbackClock.Elapsed;
                if (remaining > TimeSpan.Zero)
                    await Task.Delay(remaining, CancellationToken.None).ConfigureAwait(false);
                StopApplauseAmbient(bus, 600);
            }
        }

        /// <summary>
        /// Wartet bis die Wiedergabe eine Zeit relativ zum Sequenz-Start erreicht hat.
        /// </summary>
        private static async Task WaitUntilPlaybackElapsedAsync(TimeSpan targetElapsed, Stopwatch playbackClock, CancellationToken ct)
        {
            // Returns at once when the target has already passed; a cancelled token throws from
            // the delay, which callers catch.
            var remaining = targetElapsed - playbackClock.Elapsed;
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// With Loop, fades the music out over 900 ms and starts a looping pre-entrance sound.
        /// Without Loop, it optionally clears music, SFX loops and one-shots, then fades in a
        /// one-shot. The final start is not guarded here, so its failure propagates to the caller.
        /// </summary>
        private static async Task PlayHostPreEntranceAsync(AudioBus bus, ServerAudioCommand cmd, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return;

            if (cmd.Loop)
            {
                // Default loop region of 31 s to 174 s with a 6 s crossfade, replaced by the bus's
                // region for the key when it reports one with end after start.
                var loopStart = TimeSpan.FromMilliseconds(31_000);
                var loopEnd = TimeSpan.FromMilliseconds(174_000);
                int? loopCrossfadeMs = 6000;
                if (bus.TryGetLoopRegionWithCrossfade(HostPreEntranceKey, out var rs, out var re, out var rc) && re > rs)
                {
                    loopStart = rs;
                    loopEnd = re;
                    loopCrossfadeMs = rc;
                }

                // The music fade-out is awaited before the loop starts, and the loop receives the
                // same 900 ms for its own transition.
                try { await bus.StopMusicSoftAsync(IntroToPreCrossfade).ConfigureAwait(false); } catch { }
                bus.StartHostPreEntranceLoop(
                    HostPreEntranceKey,
                    loopStart,
                    loopEnd,
                    1f,
                    loopCrossfadeMs,
                    Math.Max(0, (int)IntroToPreCrossfade.TotalMilliseconds),
                    equalPower: true);
                return;
            }

            // Music is cut at once, while loops and one-shots fade over 900 ms.
            if (cmd.StopMusic)
            {
                try { bus.StopMusic(); } catch { }
                try { await bus.StopLoopingSfxSoftAsync(IntroToPreCrossfade).ConfigureAwait(false); } catch { }
                try { await bus.StopAllOneShotSfxSoftAsync(IntroToPreCrossfade, flushOutputIfNoMusic: false).ConfigureAwait(false); } catch { }
            }

            await bus.StartStoppableOneShotSfxSoftAsync(HostPreEntranceKey, IntroToPreCrossfade, targetVolume: 1f).ConfigureAwait(false);
        }

        /// <summary>
        /// If the soft start throws synchronously, a plain PlayAsync is tried; a fault of the
        /// returned task is left to the caller's await.
        /// </summary>
        private static Task PlayHostIntroOneShotAsync(AudioBus bus, CancellationToken ct)
        {
            try
            {
                return bus.StartStoppableOneShotSfxSoftAsync(
                    IntroMusicKey,
                    IntroTinyFadeIn,
                    targetVolume: 1f);
            }
            catch
            {
                try { return bus.PlayAsync(IntroMusicKey); } catch { return Task.CompletedTask; }
            }
        }

        /// <summary>
        /// With StopMusic, fades the overlay loop over 300 ms and then cuts the music before
        /// starting lights down with a 25 ms fade-in, using plain playback if the soft start fails.
        /// </summary>
        private static async Task PlayLightsDownAsync(AudioBus bus, ServerAudioCommand cmd)
        {
            if (cmd.StopMusic)
            {
                try
                {
                    await bus.StopOverlayLoopingSfxSoftAsync(LightsDownOverlayFadeOut).ConfigureAwait(false);
                }
                catch { }
                try { bus.StopMusic(); } catch { }
            }

            try
            {
                await bus.StartStoppableOneShotSfxSoftAsync(
                    LightsDownKey,
                    LightsDownFadeIn,
                    targetVolume: 1f).ConfigureAwait(false);
            }
            catch
            {
                try { await bus.PlayAsync(LightsDownKey).ConfigureAwait(false); } catch { }
            }
        }

        /// <summary>
        /// Applause runs as the bus's ambient one-shot, so stopping it means stopping that one-shot
        /// with a fade.
        /// </summary>
        private static void StopApplauseAmbient(AudioBus bus, int fadeMs = 600)
        {
            try { bus.StopAmbientOneShot(fadeMs); } catch { }
        }

        /// <summary>
        /// Runs on a worker task so the batch loop can continue immediately; any failure is
        /// ignored.
        /// </summary>
        private static void PlayOneShotFireAndForget(AudioBus bus, string key)
        {
            _ = Task.Run(async () =>
            {
                try { await bus.PlayAsync(key).ConfigureAwait(false); } catch { }
            });
        }

        /// <summary>
        /// Layers start with no extra delay; a synchronous failure yields a completed task.
        /// </summary>
        private static Task PlayApplauseLayersAmbientAsync(AudioBus bus, IReadOnlyList<ApplauseLayerModel> layers)
        {
            if (layers == null || layers.Count == 0)
                return Task.CompletedTask;

            try { return bus.PlayAmbientApplauseLayersAsync(layers, TimeSpan.Zero); }
            catch { return Task.CompletedTask; }
        }

        /// <summary>
        /// Several keys play as a bundle starting at full level, without fade-in. A single key
        /// fades in over 400 ms and passes true as the last argument; two keys, for example, give a
        /// zero fade and false.
        /// </summary>
        private static Task PlayApplauseAmbientAsync(AudioBus bus, IReadOnlyList<string> keys)
        {
            if (keys == null || keys.Count == 0)
                return Task.CompletedTask;

            try
            {
                var bundled = keys.Count > 1;
                var fadeIn = bundled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(400);
                return bus.PlayAmbientApplauseBundleAsync(keys, fadeIn, 1f, !bundled);
            }
            catch { return Task.CompletedTask; }
        }

        /// <summary>
        /// Gleicher Loop ist bereits aktiv → nicht neu starten.
        /// </summary>
        private bool ShouldSkipRedundantMusicLoop(AudioBus bus, string key)
        {
            // A loop counts as redundant only when a loop is active, not paused, and matches the
            // tracked key ignoring case; if the bus throws, the loop is not skipped.
            try
            {
                if (!bus.IsMusicLoopActive() || bus.IsMusicPaused())
                    return false;

                return string.Equals(_activeMusicLoopKey, key, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool ShouldSkipServerAudioKey(string key)
        {
            // Only "music.startup" is dropped from server key commands.
            if (string.Equals(key, "music.startup", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Startup- und Hauptmenü-Musik wird nicht als URL-Command abgespielt.
        /// </summary>
        private static bool ShouldSkipServerAudioUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            // Matches by ending or path segment, ignoring case: ".../main_menu.ogg?v=1" matches
            // through the "/main_menu.ogg" check, and "xstartup.ogg" matches through the ending
            // check.
            return url.EndsWith("main_menu.ogg", StringComparison.OrdinalIgnoreCase)
                   || url.Contains("/main_menu.ogg", StringComparison.OrdinalIgnoreCase)
                   || url.EndsWith("startup.ogg", StringComparison.OrdinalIgnoreCase)
                   || url.Contains("/startup.ogg", StringComparison.OrdinalIgnoreCase);
        }
    }
}
