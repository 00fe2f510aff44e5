/*
 * Plays music, looping effects, one-shots, UI clicks, ambience and announcements by wrapping each
 * sound in a FadeSlot. A FadeSlot is a per-voice fader added as an input to one float stereo
 * MixingSampleProvider, which feeds a master VolumeSampleProvider and a WASAPI output
 * (WaveOutEvent as fallback). Public methods check the path and try to decode the file into the
 * in-memory cache, usually before hopping through AudioThreadGate and taking _lock. They then
 * replace the relevant channel field, so the outgoing voice fades out on its own while the new one
 * fades in. Looping voices read decoded samples through CrossfadeLoopCachedSampleProvider, which
 * blends the loop tail into the loop head; non-looping voices copy cached samples or stream from a
 * reader. A reference count dips music while ducking voices play, a generation counter lets
 * deferred loop starts notice they were superseded, and the output device is built lazily and
 * rebuilt after playback errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Core audio engine based on NAudio.
/// 
/// Musik und SFX sind getrennt:
/// - Musik: über sample-genaue Loop-Crossfades geloopt; Stoppen per Ausfaden
/// - SFX (Loop): separater Kanal, ebenfalls loopbar (z.B. 'Loop-Fragen')
/// - SFX (Stop-Sample): starten + ausfaden
/// - SFX (One-Shot): kurze Samples (UI/Joker)
/// 
/// All voices are inputs of a single <see cref="MixingSampleProvider"/> behind a master volume.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    /// <summary>
    /// Start and play methods check this on entry and return without effect when it is false.
    /// Clearing it leaves voices that are already playing untouched, and the stop methods ignore
    /// it.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Guards the channel fields and lists, the duck count, pause state, loop generation and the
    /// output objects. Sample reading on the output side does not take it directly; end-of-stream
    /// callbacks and gate-posted actions re-enter it from other threads.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Hands the action to AudioThreadGate.Invoke. The bodies passed here still take _lock
    /// themselves rather than relying on the gate for mutual exclusion.
    /// </summary>
    private static void RunOnUiThread(Action action) => AudioThreadGate.Invoke(action);
    /// <summary>
    /// Task-returning form, used where the result is a fade-length delay; the Task produced inside
    /// the lambda is passed back through AudioThreadGate.InvokeAsync.
    /// </summary>
    private static Task RunOnUiThreadAsync(Func<Task> action) => AudioThreadGate.InvokeAsync(action);

    // NAudio requires a single sample-rate / channel format across all inputs to the mixing sample provider.
    // We standardize on 44.1 kHz stereo float32, as it's resample-friendly and matches typical game audio format.
    private readonly WaveFormat _mixFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2); // stereo / 44.1k / float32

    /// <summary>
    /// The current output player. It is replaced on the first playback and after playback errors;
    /// PlaybackStopped events from a replaced instance are ignored by comparing the sender with
    /// this field.
    /// </summary>
    private IWavePlayer?                  _out;
    /// <summary>
    /// Built once with ReadFully, so its Read always fills the requested count (padding with
    /// silence) and the output never reaches end of stream. Each voice joins it as its FadeSlot's
    /// fader.
    /// </summary>
    private MixingSampleProvider?         _mixer;
    /// <summary>
    /// The output plays this wrapper around the mixer. _masterVolLevel is kept separately, so a
    /// level set before the output exists is applied when this provider is first built.
    /// </summary>
    private VolumeSampleProvider?         _masterVol;
    private float                          _masterVolLevel = 1.0f;

    // Permanent silent mixer input that keeps the output device running while no voice is active.
    private SilenceKeepAliveSampleProvider?   _keepAlive;

    // Preloaded decoded audio cache (music/sfx loops).
    private readonly ConcurrentDictionary<string, CachedAudio> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One background decode task per path (case-insensitive). Entries are never removed, so after
    /// a task has run, Preload for a path that failed to decode starts no new attempt.
    /// EnsurePreloadedAsync and the play methods then retry with their own Load call.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _preloadTasks =
        new(StringComparer.OrdinalIgnoreCase);

    // Active voices.
    private FadeSlot? _music;
    /// <summary>
    /// Each single-slot channel holds at most one current voice. Replacing it means calling
    /// BeginStop on the old slot and dropping the reference. The old slot keeps sounding until its
    /// fade reaches zero and it removes itself from the mixer, so two voices of one channel briefly
    /// overlap.
    /// </summary>
    private FadeSlot? _loopingSfx;
    // Monotonic generation for _loopingSfx. Background decode/preload completions capture
    // this at schedule-time and re-check on the UI thread before installing.
    private long _loopingSfxEpoch;
    /// <summary>
    /// A second loop that runs alongside _loopingSfx. It never ducks music and is replaced only by
    /// StartOverlayLoopingSfx.
    /// </summary>
    private FadeSlot? _overlayLoopingSfx;
    /// <summary>
    /// At most one early-stoppable one-shot. Its end-of-stream callback clears the field only if
    /// the field still points to that same slot, so a newer voice started in the meantime is kept.
    /// </summary>
    private FadeSlot? _stoppableOneShot;
    /// <summary>
    /// Ambient layers. Several can sound at once, and StopAmbientOneShot stops them together; none
    /// of them requests a music duck.
    /// </summary>
    private readonly List<FadeSlot> _ambientOneShots = new();
    /// <summary>
    /// General one-shots from PlayOneShot (PlaySfx, PlayLifeline), PlaySfxFrom,
    /// PlayOneShotSoftAsync and CrossfadeLoopingSfxToOneShotAsync. Each removes itself when its
    /// source ends or its stopAfter timer fires.
    /// </summary>
    private readonly List<FadeSlot> _oneShots = new();
    /// <summary>
    /// UI clicks, kept apart so StopUiClicks can cut them without touching other one-shots.
    /// </summary>
    private readonly List<FadeSlot> _uiOneShots = new();
    /// <summary>
    /// Narration voice decoded from WAV bytes. A new announcement fades the previous one out over
    /// 120 ms.
    /// </summary>
    private FadeSlot? _announcementOneShot;
    /// <summary>
    /// Lets StartPlaybackIfNeeded_NoLock log the first successful Play call only once per engine.
    /// </summary>
    private bool _loggedFirstPlayback;

    /// <summary>
    /// While true, the music slot is held at volume 0 and ApplyCurrentMusicDuck_NoLock leaves it
    /// alone. ResumeMusic restores the level stored in _musicVolumeBeforePause.
    /// </summary>
    private bool _musicPaused;
    private float _musicVolumeBeforePause = 1.0f;
    /// <summary>
    /// Number of live ducking voices. Each RequestMusicDuck_NoLock is paired with one
    /// ReleaseMusicDuckAsync. The release runs from that slot's DisposeCore, which fires at most
    /// once per slot, and the count is kept from going below zero.
    /// </summary>
    private int _musicDuckRefCount;

    // While effects play, dip music without fully muting so SFX stand out but the bed stays present.
    private const float MusicDuckedVolume = 0.68f;
    /// <summary>
    /// A gain of 0.68 is about −3.3 dB (20·log10 0.68). The dip is reached in 120 ms. Returning to
    /// full takes 220 ms, which is also the music slot's default fade-out and the crossfade between
    /// two music loops.
    /// </summary>
    private const int MusicDuckFadeMs = 120;
    private const int MusicUnduckFadeMs = 220;
    /// <summary>
    /// Latency in milliseconds, passed to both WasapiOut and WaveOutEvent.
    /// </summary>
    private const int DefaultDeviceLatencyMs = 60;
    /// <summary>
    /// Default seam crossfade for loops. At 44.1 kHz stereo, 1200 ms is 52,920 frames or 105,840
    /// interleaved samples; the loop provider cuts it to half the loop span if it would not fit.
    /// </summary>
    private const int DefaultLoopCrossfadeMs = 1200;
    /// <summary>
    /// Extra lead added in front of the seam crossfade. 90 ms is 3,969 frames (7,938 samples); the
    /// loop provider caps it at half of what the span leaves after the crossfade.
    /// </summary>
    private const int DefaultLoopEarlyStartLeadMs = 90;
    /// <summary>
    /// Fade-in used when no music was playing before.
    /// </summary>
    private const int FirstMusicAntiClickMs = 5;
    /// <summary>
    /// Minimum fade for a stoppable one-shot that a crossfade replaces, so even a zero crossfade
    /// does not cut it instantly.
    /// </summary>
    private const int StoppableOneShotReplaceFadeMs = 120;
    /// <summary>
    /// Default fade-out for most one-shot slots. It is also the fade a looping effect gets when a
    /// stoppable one-shot or a new loop takes over, and ResumeMusic's default fade-in.
    /// </summary>
    private const int DefaultLoopStopWhenEntranceMs = 200;
    // After device switch Bluetooth/WASAPI often suspends sources; recreate output on first mix.

    private bool _needsFreshOutput = true;

    /// <summary>
    /// Allocates nothing. EnsureOutputInitialized builds the mixer and output lazily on the first
    /// play call.
    /// </summary>
    public AudioEngine()
    {
    }

    // Public API

    public void Preload(string path)
    {
        // Fire-and-forget. Returns at once for blank, unavailable or already cached paths.
        if (string.IsNullOrWhiteSpace(path)) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        if (_cache.ContainsKey(path)) return;
        // GetOrAdd keeps the first task for a path, so repeated calls while a decode runs share
        // it. The task swallows decode failures and simply leaves no cache entry.
        _preloadTasks.GetOrAdd(path, p => Task.Run(() =>
        {
            try
            {
                var cached = CachedAudio.Load(p, _mixFormat);
                // If a synchronous Load for the same path reached the cache first, TryAdd keeps
                // that entry.
                _cache.TryAdd(p, cached);
            }
            catch
            {
                // ignore
            }
        }));
    }

    /// <summary>
    /// Loads a sample from disk (or a background preload task) if not already in the cache.
    /// Used before starting looping SFX so continuous (non-gated) play does not block menu threads.
    /// </summary>
    public async Task EnsurePreloadedAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !AudioPlaybackPaths.IsAvailable(path))
            return;
        if (_cache.ContainsKey(path))
            return;

        // Preload either starts the background decode or, if a task already exists, does nothing
        // new. Either way, any task for the path is awaited next.
        Preload(path);
        if (_preloadTasks.TryGetValue(path, out var pre))
        {
            try
            {
                await pre.ConfigureAwait(false);
            }
            catch
            {
                // Background preload may fail transiently; sync load below can still succeed.
            }
        }

        // A finished preload task does not guarantee a cache entry because failures inside it are
        // swallowed, hence this check before decoding again.
        if (_cache.ContainsKey(path))
            return;

        try
        {
            // The retry decodes on a pool thread. A second failure returns normally, so callers
            // carry on without a cache entry.
            var cached = await Task.Run(() => CachedAudio.Load(path, _mixFormat)).ConfigureAwait(false);
            _cache.TryAdd(path, cached);
        }
        catch
        {
            // File missing or decode error - StartLoopingSfx falls back to streaming.
        }
    }

    /// <summary>SE-type one-shot (UI / jokers / reveal / final cheer). Routes through the SFX path.</summary>
    public void PlaySfx(string path, TimeSpan? stopAfter = null)
    {
        // PlayLifeline takes the same route: both hand PlayOneShot to the gate. A null or
        // non-positive stopAfter lets the sample play to its end.
        RunOnUiThread(() => PlayOneShot(path, stopAfter));
    }

    /// <summary>Lifeline one-shot (solve / 50:50 / audience / phone / final joker). Routes through the SFX path.</summary>
    public void PlayLifeline(string path, TimeSpan? stopAfter)
    {
        RunOnUiThread(() => PlayOneShot(path, stopAfter));
    }

    public void PlayUiClick(string path)
    {
        RunOnUiThread(() => PlayUiClickOnUi(path));
    }

    /// <summary>
    /// Plays a long piece of music with sample-accurate loop points.
    /// The loop is implemented as a 2-voice crossfade seam at loop points to avoid audible gaps.
    /// </summary>
    public void StartMusicLoop(string path, TimeSpan loopStart, TimeSpan loopEnd, int? crossfadeMs = null,
        bool ignoreMusicDuck = false, int? fadeInMsOverride = null, bool trustManifestLoopPoints = false,
        LoopPlaybackMode playbackMode = LoopPlaybackMode.PlayFullThenLoop)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        // Decodes synchronously on the calling thread before entering the gate, so the locked
        // section normally finds the clip cached. A failure is swallowed, and
        // GetOrLoadCached_NoLock tries once more inside the lock.
        if (!_cache.ContainsKey(path))
        {
            try
            {
                CachedAudio cachedMusic = CachedAudio.Load(path, _mixFormat);
                _cache.TryAdd(path, cachedMusic);
            }
            catch
            {
            }
        }
        // After a successful decode this does nothing; after a failed one it schedules a
        // background attempt.
        Preload(path);

        // A null or negative crossfade becomes 1200 ms. Zero is kept and gives a hard loop wrap.
        var xfMs = crossfadeMs ?? DefaultLoopCrossfadeMs;
        if (xfMs < 0) xfMs = DefaultLoopCrossfadeMs;

        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                EnsureOutputInitialized();

                // Trusted manifest points are used as given, with no tail trimming and no lead
                // before the seam. Otherwise the tail is trimmed and the seam starts 80 ms (3,528
                // frames) earlier than the crossfade alone would.
                var headRefine = !trustManifestLoopPoints;
                var earlyLead = trustManifestLoopPoints ? 0 : 80;

                var prevMusic = _music;
                // Only whether music was already playing is recorded here. The previous slot is
                // faded out below, after the new one exists.
                var isFirstMusic = prevMusic == null;
                // Starting music always clears a pause. A non-positive stored level is reset to
                // full, so a later ResumeMusic cannot restore silence.
                _musicPaused = false;
                if (_musicVolumeBeforePause <= 0f)
                    _musicVolumeBeforePause = 1f;

                // Prefer cached audio if available to allow sample-accurate loop reads.
                var cached = GetOrLoadCached_NoLock(path);
                ISampleProvider provider;
                IDisposable? disposable = null;
                // With a cached clip, the looper reads the shared samples; otherwise the file
                // looper decodes its own private copy.
                if (cached != null)
                {
                    var loopPlayer = new CrossfadeLoopCachedSampleProvider(cached, loopStart, loopEnd, xfMs, _mixFormat, true, playbackMode, headRefine, earlyLead);
                    provider = loopPlayer;
                    disposable = loopPlayer;
                }
                else
                {
                    var loopPlayer = new CrossfadeLoopFileSampleProvider(path, loopStart, loopEnd, xfMs, _mixFormat, true, playbackMode, headRefine, earlyLead);
                    provider = loopPlayer;
                    disposable = loopPlayer;
                }

                // Without an override, the first music fades in over 5 ms and any later one over
                // 220 ms.
                var firstMusicFadeMs = fadeInMsOverride
                    ?? (isFirstMusic ? FirstMusicAntiClickMs : MusicUnduckFadeMs);

                // First music starts already at full volume. A replacement starts at 0 and rises
                // to 1 while the old slot falls over 220 ms; with equal-power curves both sit near
                // 0.707 halfway, so summed power stays about constant.
                var started = new FadeSlot(provider, _mixer!, isFirstMusic ? 1f : 0f, 1f, firstMusicFadeMs, MusicUnduckFadeMs, disposable, null);
                _music = started;
                if (prevMusic != null)
                    prevMusic.BeginStop(MusicUnduckFadeMs, FadeCurve.EqualPowerOut);
                started.BeginStart(isFirstMusic ? FadeCurve.Linear : FadeCurve.EqualPowerIn);

                // ignoreMusicDuck pins the new music at full even while ducking voices play.
                // Otherwise the current duck count decides, so music started during an effect
                // heads to 0.68. Either call restarts the ramp BeginStart just set.
                if (ignoreMusicDuck)
                    started.SetTargetVolume(1f, firstMusicFadeMs, FadeCurve.EqualPowerIn);
                else
                    ApplyCurrentMusicDuck_NoLock();

                // Starts the device only if some voice is active. The first call in the engine's
                // life also reopens the device.
                StartPlaybackIfNeeded_NoLock();
            }
        });
    }

    /// <summary>
    /// Start looping jingle audio directly from its loop entrance.
    /// Pre-ceremony music must never pass through intro/reveal before reaching the loop.
    /// </summary>
    public void StartMusicLoopAtLoopPoint(string path, TimeSpan loopStart, TimeSpan loopEnd, int? crossfadeMs = null,
        bool ignoreMusicDuck = false, int? fadeInMsOverride = null, bool trustManifestLoopPoints = false)
    {
        // Same as StartMusicLoop, except the looper skips everything before loopStart.
        StartMusicLoop(path, loopStart, loopEnd, crossfadeMs, ignoreMusicDuck, fadeInMsOverride,
            trustManifestLoopPoints, LoopPlaybackMode.StartAtLoopStart);
    }

    /// <summary>
    /// Plays a sample-accurate loop on the dedicated SFX (Loop) voice (e.g. 'Loop-Fragen'), crossfading at
    /// loop points the same way as music. <paramref name="loopGain"/> is the target volume of the loop voice.
    /// </summary>
    public void StartLoopingSfx(string path, TimeSpan loopStart, TimeSpan loopEnd, float loopGain = 1f)
    {
        // Uses the default 1200 ms seam crossfade, no fade-in and equal-power curves.
        StartLoopingSfx(path, loopStart, loopEnd, loopGain, null, 0, true);
    }

    /// <summary>
    /// Looping SFX with internal crossfade (defaults match music). Use for 'Loop-Fragen' so it blends
    /// with the intro (<paramref name="fadeInMs"/>) and at the loop seam without an audible step change.
    /// </summary>
    public void StartLoopingSfx(
        string path,
        TimeSpan loopStart,
        TimeSpan loopEnd,
        float loopGain,
        int? crossfadeMs,
        int fadeInMs,
        bool equalPower)
    {
        // Plays the file from its beginning, trims the loop tail and adds the 90 ms seam lead. No
        // game-menu generation is passed, so startup menu music paths are refused.
        StartLoopingSfxCore(path, loopStart, loopEnd, loopGain, crossfadeMs, fadeInMs, equalPower,
            LoopPlaybackMode.PlayFullThenLoop, true, DefaultLoopEarlyStartLeadMs);
    }

    /// <summary>
    /// Looping SFX that starts directly at its loop point. Dropped when <paramref name="gameMenuPlaybackEpoch"/>
    /// is no longer current for the game menu.
    /// </summary>
    public void StartLoopingSfxAtLoopStart(string path, TimeSpan loopStart, TimeSpan loopEnd, float loopGain,
        int? crossfadeMs, int fadeInMs, bool equalPower, int gameMenuPlaybackEpoch)
    {
        // Rejecting a stale game-menu generation here skips the synchronous decode entirely; the
        // core checks it twice more.
        if (GameMenuMusicController.ShouldRejectPlayback(gameMenuPlaybackEpoch)) return;

        StartLoopingSfxCore(path, loopStart, loopEnd, loopGain, crossfadeMs, fadeInMs, equalPower,
            LoopPlaybackMode.StartAtLoopStart, true, DefaultLoopEarlyStartLeadMs, false, gameMenuPlaybackEpoch);
    }

    /// <summary>
    /// Host pre-entrance jingle loop: the head is heard once, then the body loops with a crossfaded seam
    /// at the loopEnd→loopStart wrap. Optional <paramref name="preserveIntroOneShot"/> keeps a running
    /// stoppable one-shot playing under the host jingle.
    /// </summary>
    public void StartHostPreEntranceLoop(string path, TimeSpan loopStart, TimeSpan loopEnd, float loopGain,
        int? crossfadeMs, int fadeInMs, bool equalPower, bool preserveIntroOneShot = false)
    {
        // Unlike the other looping entry points, this can leave a running stoppable one-shot
        // untouched.
        StartLoopingSfxCore(path, loopStart, loopEnd, loopGain, crossfadeMs, fadeInMs, equalPower,
            LoopPlaybackMode.PlayFullThenLoop, refineLoopHead: true, earlyCrossfadeLeadMs: DefaultLoopEarlyStartLeadMs,
            preserveStoppableOneShot: preserveIntroOneShot);
    }

    private void StartLoopingSfxCore(
        string path,
        TimeSpan loopStart,
        TimeSpan loopEnd,
        float loopGain,
        int? crossfadeMs,
        int fadeInMs,
        bool equalPower,
        LoopPlaybackMode mode,
        bool refineLoopHead,
        int earlyCrossfadeLeadMs,
        bool preserveStoppableOneShot = false,
        int? gameMenuPlaybackEpoch = null)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        // A supplied generation is checked here, again after the decode and again inside the lock,
        // because the decode and the gate hop both take time in which the menu may move on.
        if (gameMenuPlaybackEpoch.HasValue && GameMenuMusicController.ShouldRejectPlayback(gameMenuPlaybackEpoch.Value)) return;
        // Without a generation, any path GameMenuMusicController reports as startup music is
        // refused outright.
        if (!gameMenuPlaybackEpoch.HasValue && GameMenuMusicController.IsStartupMusicPath(path)) return;

        // Decode before hopping to the audio thread so the locked section stays short.
        if (!_cache.ContainsKey(path))
        {
            try
            {
                CachedAudio cached = CachedAudio.Load(path, _mixFormat);
                _cache.TryAdd(path, cached);
            }
            catch
            {
                // File missing or unreadable -> streaming fallback will handle it.
            }
        }
        if (gameMenuPlaybackEpoch.HasValue && GameMenuMusicController.ShouldRejectPlayback(gameMenuPlaybackEpoch.Value)) return;
        Preload(path);

        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                if (gameMenuPlaybackEpoch.HasValue && GameMenuMusicController.ShouldRejectPlayback(gameMenuPlaybackEpoch.Value))
                    return;

                // Startup menu music: an epoch-gated start replaces the music voice; otherwise running music wins.
                if (GameMenuMusicController.IsStartupMusicPath(path))
                {
                    // Only requests that carry a generation get this far with a startup path, so
                    // the else branch covers a closed gate. In that case running music wins, and
                    // with no music at all the loop still starts on the effect channel.
                    if (gameMenuPlaybackEpoch.HasValue && GameMenuMusicGate.IsOpen)
                    {
                        _music?.BeginStop(150, FadeCurve.EqualPowerOut);
                        _music = null;
                        _musicPaused = false;
                    }
                    else if (_music != null)
                    {
                        return;
                    }
                }

                EnsureOutputInitialized();

                // Replace the previous loop; the new loop voice fades in on its own slot.
                if (!preserveStoppableOneShot)
                {
                    _stoppableOneShot?.BeginStop(DefaultLoopStopWhenEntranceMs, FadeCurve.EqualPowerOut);
                    _stoppableOneShot = null;
                }

                // Raising the generation first drops any deferred CrossfadeMusicToLoopingSfx start
                // still waiting on a decode. The old loop then fades over 150 ms while the new one
                // starts.
                _loopingSfxEpoch++;
                _loopingSfx?.BeginStop(150, FadeCurve.EqualPowerOut);
                _loopingSfx = null;

                // A null or negative crossfade becomes 1200 ms.
                var xfMs = crossfadeMs ?? DefaultLoopCrossfadeMs;
                if (xfMs < 0) xfMs = DefaultLoopCrossfadeMs;

                var cached = GetOrLoadCached_NoLock(path);
                ISampleProvider provider;
                IDisposable? disposable = null;
                if (cached != null)
                {
                    var looper = new CrossfadeLoopCachedSampleProvider(cached, loopStart, loopEnd, xfMs, _mixFormat, equalPower, mode, refineLoopHead, earlyCrossfadeLeadMs);
                    provider = looper;
                    disposable = looper;
                }
                else
                {
                    var looper = new CrossfadeLoopFileSampleProvider(path, loopStart, loopEnd, xfMs, _mixFormat, equalPower, mode, refineLoopHead, earlyCrossfadeLeadMs);
                    provider = looper;
                    disposable = looper;
                }

                // The loop ducks the background music while it plays.
                RequestMusicDuck_NoLock();
                // With fadeInMs 0 the voice starts at loopGain at once; otherwise it rises from 0
                // over fadeInMs. A later BeginStop(0) fades it over 150 ms. Disposing it releases
                // the duck taken just above, so music returns to full once no other ducking voice
                // remains.
                _loopingSfx = new FadeSlot(provider, _mixer!, fadeInMs <= 0 ? Clamp01(loopGain) : 0f, Clamp01(loopGain),
                    Math.Max(0, fadeInMs), 150, disposable,
                    ReleaseMusicDuckAsync);
                _loopingSfx.BeginStart(equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear);

                StartPlaybackIfNeeded_NoLock();
            }
        });
    }

    /// <summary>
    /// Runs entirely on the caller's thread under _lock, without the gate. Replaces only the
    /// overlay channel with a 120 ms fade and leaves _loopingSfx, music and the duck count alone.
    /// </summary>
    public void StartOverlayLoopingSfx(string path, TimeSpan loopStart, TimeSpan loopEnd, float loopGain,
        int? crossfadeMs, int fadeInMs, bool equalPower, bool trustManifestLoopPoints = false)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        if (!_cache.ContainsKey(path))
        {
            try
            {
                var cached = CachedAudio.Load(path, _mixFormat);
                _cache.TryAdd(path, cached);
            }
            catch
            {
            }
        }
        Preload(path);

        lock (_lock)
        {
            EnsureOutputInitialized();
            _overlayLoopingSfx?.BeginStop(120, FadeCurve.EqualPowerOut);
            _overlayLoopingSfx = null;

            var xfMs = crossfadeMs ?? DefaultLoopCrossfadeMs;
            if (xfMs < 0) xfMs = DefaultLoopCrossfadeMs;
            var headRefine = !trustManifestLoopPoints;
            // Trusted points get no tail trimming and no seam lead; otherwise the 90 ms default
            // lead applies.
            var earlyLead = trustManifestLoopPoints ? 0 : DefaultLoopEarlyStartLeadMs;

            var cached = GetOrLoadCached_NoLock(path);
            ISampleProvider provider;
            IDisposable? disposable = null;
            if (cached != null)
            {
                var looper = new CrossfadeLoopCachedSampleProvider(cached, loopStart, loopEnd, xfMs, _mixFormat, equalPower,
                    LoopPlaybackMode.PlayFullThenLoop, headRefine, earlyLead);
                provider = looper;
                disposable = looper;
            }
            else
            {
                var looper = new CrossfadeLoopFileSampleProvider(path, loopStart, loopEnd, xfMs, _mixFormat, equalPower,
                    LoopPlaybackMode.PlayFullThenLoop, headRefine, earlyLead);
                provider = looper;
                disposable = looper;
            }

            _overlayLoopingSfx = new FadeSlot(provider, _mixer!, fadeInMs <= 0 ? Clamp01(loopGain) : 0f, Clamp01(loopGain),
                Math.Max(0, fadeInMs), 120, disposable, null);
            _overlayLoopingSfx.BeginStart(equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear);
            StartPlaybackIfNeeded_NoLock();
        }
    }

    public void StopOverlayLoopingSfx()
    {
        lock (_lock)
        {
            // BeginStop(0) means the slot's own default fade, 120 ms for overlays, not an instant
            // cut.
            _overlayLoopingSfx?.BeginStop(0, FadeCurve.Linear);
            _overlayLoopingSfx = null;
        }
    }

    public Task StopOverlayLoopingSfxSoftAsync(TimeSpan fadeOut)
    {
        lock (_lock)
        {
            if (_overlayLoopingSfx == null) return Task.CompletedTask;
            // A zero or negative fade gives ms = 0. BeginStop turns that into the slot's 120 ms
            // default, while the returned delay completes at once.
            var ms = Math.Max(0, (int)fadeOut.TotalMilliseconds);
            _overlayLoopingSfx.BeginStop(ms, FadeCurve.EqualPowerOut);
            _overlayLoopingSfx = null;
            // The Task only measures the requested fade time; it does not observe the slot leaving
            // the mixer.
            return Task.Delay(ms);
        }
    }

    public void SetOverlayLoopingSfxTargetVolume(float targetVolume, int fadeMs = 120, bool equalPower = true)
    {
        lock (_lock)
        {
            if (_overlayLoopingSfx == null) return;
            // With equalPower, the EqualPowerOut shape is used whether the level goes up or down.
            // The ramp follows from + (to − from)·(1 − cos(t·π/2)), so it starts slowly and
            // finishes fast.
            _overlayLoopingSfx.SetTargetVolume(targetVolume, Math.Max(0, fadeMs),
                equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear);
        }
    }

    /// <summary>Crossfades the current looping SFX (and stoppable one-shot) into a new loop that starts at its loop point.</summary>
    public Task CrossfadeToLoopingSfxAsync(string path, TimeSpan loopStart, TimeSpan loopEnd,
        TimeSpan crossfade, float targetVolume = 1f, bool equalPower = true, int? internalLoopCrossfadeMs = null)
    {
        if (!IsEnabled) return Task.CompletedTask;
        if (!AudioPlaybackPaths.IsAvailable(path)) return Task.CompletedTask;

        // Decode before taking the lock so the locked section stays short.
        if (!_cache.ContainsKey(path))
        {
            try
            {
                var cached = CachedAudio.Load(path, _mixFormat);
                _cache.TryAdd(path, cached);
            }
            catch
            {
                // File missing or unreadable -> looping fallback will handle streaming.
            }
        }
        Preload(path);

        // Runs on the caller's thread, not through the gate.
        lock (_lock)
        {
            EnsureOutputInitialized();
            // Negative durations clamp to 0. With 0, the old loop uses its slot default fade and
            // the new loop starts at its full target at once, while the stoppable one-shot still
            // gets at least 120 ms.
            var crossfadeMs = Math.Max(0, (int)crossfade.TotalMilliseconds);
            var outC = equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear;
            var inC = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;
            _loopingSfx?.BeginStop(crossfadeMs, outC);
            _loopingSfx = null;
            _stoppableOneShot?.BeginStop(Math.Max(crossfadeMs, StoppableOneShotReplaceFadeMs), outC);
            _stoppableOneShot = null;

            // Prefer cached audio if available to allow sample-accurate loop reads.
            var loopCrossfadeMs = internalLoopCrossfadeMs ?? DefaultLoopCrossfadeMs;
            // This is the seam crossfade inside the new loop, independent of the handoff
            // crossfade; null or negative means 1200 ms.
            if (loopCrossfadeMs < 0) loopCrossfadeMs = DefaultLoopCrossfadeMs;
            var cached = GetOrLoadCached_NoLock(path);
            ISampleProvider provider;
            IDisposable? disposable = null;
            if (cached != null)
            {
                // The new loop always begins at loopStart, with equal-power seam gains and tail
                // trimming. The equalPower argument only shapes the handoff fades.
                var looper = new CrossfadeLoopCachedSampleProvider(cached, loopStart, loopEnd, loopCrossfadeMs, _mixFormat, true, LoopPlaybackMode.StartAtLoopStart, true,
                    DefaultLoopEarlyStartLeadMs);
                provider = looper;
                disposable = looper;
            }
            else
            {
                var looper = new CrossfadeLoopFileSampleProvider(path, loopStart, loopEnd, loopCrossfadeMs, _mixFormat, true, LoopPlaybackMode.StartAtLoopStart, true,
                    DefaultLoopEarlyStartLeadMs);
                provider = looper;
                disposable = looper;
            }

            // Ducks music for the lifetime of the new loop.
            RequestMusicDuck_NoLock();
            // Fade-in and default fade-out both equal the handoff time, so a later BeginStop(0) on
            // this slot repeats that duration.
            _loopingSfx = new FadeSlot(provider, _mixer!, 0f, Clamp01(targetVolume), crossfadeMs, crossfadeMs, disposable,
                ReleaseMusicDuckAsync);
            _loopingSfx.BeginStart(inC);
            StartPlaybackIfNeeded_NoLock();
            // Completes when the handoff fade time has elapsed; the new loop keeps playing.
            return Task.Delay(crossfadeMs);
        }
    }

    /// <summary>Cache check without triggering a decode.</summary>
    public bool IsPathCached(string? path)
        => !string.IsNullOrWhiteSpace(path) && _cache.ContainsKey(path);

    /// <summary>
    /// Host PA handoff to <c>Loop-Fragen</c>: uses a decoded clip when present; otherwise starts
    /// immediately and decodes in the background (never block the host state machine on bulk WAV I/O).
    /// </summary>
    public Task CrossfadeMusicToLoopingSfxAsync(string path, TimeSpan loopStart, TimeSpan loopEnd,
        TimeSpan crossfade, float targetVolume = 1f, bool equalPower = true, int? internalLoopCrossfadeMs = null)
    {
        if (!IsEnabled) return Task.CompletedTask;
        if (!AudioPlaybackPaths.IsAvailable(path)) return Task.CompletedTask;

        // A cached clip starts at once on the calling thread and the returned Task is already
        // complete. Otherwise the Task covers the background decode and the hop through the gate,
        // not the fade.
        if (IsPathCached(path))
        {
            CrossfadeMusicToLoopingSfxCore(path, loopStart, loopEnd, crossfade, targetVolume, equalPower,
                internalLoopCrossfadeMs);
            return Task.CompletedTask;
        }

        return CrossfadeMusicToLoopingSfxDeferredAsync(path, loopStart, loopEnd, crossfade, targetVolume, equalPower,
            internalLoopCrossfadeMs);
    }

    private async Task CrossfadeMusicToLoopingSfxDeferredAsync(string path, TimeSpan loopStart, TimeSpan loopEnd,
        TimeSpan crossfade, float targetVolume, bool equalPower, int? internalLoopCrossfadeMs)
    {
        long epoch;
        lock (_lock)
        {
            // Captured before the decode. Any start or stop of the looping channel in the meantime
            // changes the value.
            epoch = _loopingSfxEpoch;
        }

        await EnsurePreloadedAsync(path).ConfigureAwait(false);
        Preload(path);

        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // Example: the captured value is 5, and StopLoopingSfx raises it to 6 during the
                // decode. Since 5 ≠ 6, the handoff is dropped instead of restarting a loop that
                // was just stopped.
                if (epoch != _loopingSfxEpoch)
                    return;
            }

            // The core takes _lock again on its own and raises the generation when it installs the
            // loop.
            CrossfadeMusicToLoopingSfxCore(path, loopStart, loopEnd, crossfade, targetVolume, equalPower,
                internalLoopCrossfadeMs);
        });
    }

    /// <summary>Invalidates pending deferred looping-SFX starts.</summary>
    private void BumpLoopingSfxEpoch_NoLock()
        => _loopingSfxEpoch++;

    /// <summary>
    /// Hands everything over to one loop. Music, the current looping effect and the stoppable
    /// one-shot all fade out over the crossfade while the new loop fades in from silence, playing
    /// the file from its start before looping.
    /// </summary>
    private void CrossfadeMusicToLoopingSfxCore(string path, TimeSpan loopStart, TimeSpan loopEnd,
        TimeSpan crossfade, float targetVolume, bool equalPower, int? internalLoopCrossfadeMs)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        // GameMenuMusicController can veto the path; this check runs before any state changes.
        if (GameMenuMusicController.IsStartupPathBlocked(path)) return;

        lock (_lock)
        {
            EnsureOutputInitialized();
            var crossfadeMs = Math.Max(0, (int)crossfade.TotalMilliseconds);
            // EqualPower outbound pair keeps overlapping segments from stacking premixed loudness in the mixer.
            var outC = equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear;
            var inC = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;

            _music?.BeginStop(crossfadeMs, outC);
            _music = null;
            _musicPaused = false;
            // Music is gone after this step, so pause state is reset. The new loop takes no duck
            // because there is no music left to dip.
            _musicVolumeBeforePause = 1f;
            _loopingSfxEpoch++;
            _loopingSfx?.BeginStop(crossfadeMs, outC);
            _loopingSfx = null;
            _stoppableOneShot?.BeginStop(Math.Max(crossfadeMs, StoppableOneShotReplaceFadeMs), outC);
            _stoppableOneShot = null;

            var loopCrossfadeMs = internalLoopCrossfadeMs ?? DefaultLoopCrossfadeMs;
            if (loopCrossfadeMs < 0) loopCrossfadeMs = DefaultLoopCrossfadeMs;
            var cached = GetOrLoadCached_NoLock(path);
            ISampleProvider provider;
            IDisposable? disposable = null;
            if (cached != null)
            {
                var looper = new CrossfadeLoopCachedSampleProvider(cached, loopStart, loopEnd, loopCrossfadeMs, _mixFormat, true,
                    LoopPlaybackMode.PlayFullThenLoop, true, DefaultLoopEarlyStartLeadMs);
                provider = looper;
                disposable = looper;
            }
            else
            {
                var looper = new CrossfadeLoopFileSampleProvider(path, loopStart, loopEnd, loopCrossfadeMs, _mixFormat, true,
                    LoopPlaybackMode.PlayFullThenLoop, true, DefaultLoopEarlyStartLeadMs);
                provider = looper;
                disposable = looper;
            }

            // Fade-in and default fade-out both equal the crossfade time. With a zero crossfade,
            // the loop starts at full targetVolume.
            _loopingSfx = new FadeSlot(provider, _mixer!, 0f, Clamp01(targetVolume), crossfadeMs, crossfadeMs, disposable, null);
            _loopingSfx.BeginStart(inC);
            StartPlaybackIfNeeded_NoLock();
        }
    }

    /// <summary>
    /// Crossfades from the looping SFX (and any stoppable one-shot) into a one-shot that plays once to its
    /// natural end. The outgoing voices fade out over <paramref name="crossfade"/> while the one-shot fades in.
    /// Returns a <see cref="Task"/> that completes when the crossfade is done (the one-shot may still be playing).
    /// </summary>
    public Task CrossfadeLoopingSfxToOneShotAsync(string path, TimeSpan crossfade, float targetVolume = 1f,
        bool equalPower = true)
    {
        if (!IsEnabled) return Task.CompletedTask;
        if (!AudioPlaybackPaths.IsAvailable(path)) return Task.CompletedTask;

        // Cache the incoming one-shot before taking the lock; fall back to streaming if that fails.
        if (!_cache.ContainsKey(path))
        {
            try
            {
                var cached = CachedAudio.Load(path, _mixFormat);
                _cache.TryAdd(path, cached);
            }
            catch
            {
                // File missing / unreadable: fall back to streaming the one-shot below.
            }
        }
        Preload(path);

        lock (_lock)
        {
            EnsureOutputInitialized();
            var crossfadeMs = Math.Max(0, (int)crossfade.TotalMilliseconds);
            var outC = equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear;
            var inC = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;

            // With a zero crossfade, BeginStop(0) gives both outgoing slots their own default
            // fades.
            _loopingSfx?.BeginStop(crossfadeMs, outC);
            _loopingSfx = null;
            _stoppableOneShot?.BeginStop(crossfadeMs, outC);
            _stoppableOneShot = null;

            // Play the incoming one-shot once through to its natural end. Reuse the cached decode when
            // available, else stream; no music duck.
            ISampleProvider src;
            IDisposable? disposable = null;
            // Looked up directly in the cache, so after a failed decode above the one-shot streams
            // from disk instead of decoding again inside the lock.
            if (_cache.TryGetValue(path, out var cachedAudio))
            {
                src = new CachedOneShotSampleProvider(cachedAudio);
            }
            else
            {
                src = CreateNonLoopingFileProvider(path);
                disposable = src as IDisposable;
            }

            // Joins the general one-shot list, so StopAllOneShotSfx and SetAllOneShotVolumes also
            // reach it. It carries no duck callback.
            var slot = new FadeSlot(src, _mixer!, crossfadeMs <= 0 ? Clamp01(targetVolume) : 0f, Clamp01(targetVolume), crossfadeMs,
                DefaultLoopStopWhenEntranceMs, disposable, null);
            _oneShots.Add(slot);
            slot.BeginStart(inC);

            // Runs on a pool thread once the source returns fewer samples than requested, after
            // the slot has already removed itself from the mixer.
            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    _oneShots.Remove(slot);
                }
            });

            StartPlaybackIfNeeded_NoLock();
            return crossfadeMs <= 0 ? Task.CompletedTask : Task.Delay(crossfadeMs);
        }
    }

    public void StopMusic()
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                _musicPaused = false;
                _musicVolumeBeforePause = 1f;
                // BeginStop(0) uses the music slot's default fade-out of 220 ms, not an instant
                // cut.
                _music?.BeginStop(0, FadeCurve.Linear);
                _music = null;
            }
        });
    }

    public bool IsMusicLoopActive()
    {
        lock (_lock)
            return _music != null;
    }

    /// <summary>True while Loop-Fragen or another looping ceremony bed is playing.</summary>
    public bool IsLoopingSfxActive()
    {
        lock (_lock)
            return _loopingSfx != null;
    }

    public bool IsMusicPaused()
    {
        lock (_lock) return _music != null && _musicPaused;
    }

    /// <summary>
    /// Fades the music out (equal-power) and completes after the fade time.
    /// </summary>
    public Task StopMusicSoftAsync(TimeSpan fadeOut)
    {
        return RunOnUiThreadAsync(() =>
        {
            lock (_lock)
            {
                _musicPaused = false;
                _musicVolumeBeforePause = 1f;
                // With no music, the lambda returns a completed Task; otherwise it returns a delay
                // of the fade length, which the gate passes back.
                if (_music == null)
                    return Task.CompletedTask;

                // TimeSpan.Zero gives ms = 0, so the slot falls back to its 220 ms default fade
                // while the delay completes immediately.
                var ms = Math.Max(0, (int)fadeOut.TotalMilliseconds);
                _music.BeginStop(ms, FadeCurve.EqualPowerOut);
                _music = null;
                return Task.Delay(ms);
            }
        });
    }

    /// <summary>
    /// Pauses background music but keeps its position (loop) so it can resume.
    /// The music voice keeps running and is faded to silence.
    /// </summary>
    public void PauseMusic()
    {
        // Runs under _lock on the caller's thread.
        lock (_lock)
        {
            if (_music == null) return;
            if (_musicPaused) return;

            _musicPaused = true;
            // Stores the level the slot was heading to, so a ducked track (0.68) resumes ducked. A
            // target of 0 is stored as 1.
            _musicVolumeBeforePause = _music.TargetVolume <= 0f ? 1f : _music.TargetVolume;
            // The voice keeps reading and advancing through its loop at volume 0. On resume,
            // playback continues from a later point, not from where the pause began.
            _music.SetTargetVolume(0f, 120, FadeCurve.EqualPowerOut);
        }
    }

    public void ResumeMusic()
    {
        // Resumes over the 200 ms default.
        ResumeMusic(DefaultLoopStopWhenEntranceMs);
    }

    public void ResumeMusic(int fadeInMs)
    {
        lock (_lock)
        {
            if (_music == null) return;
            if (!_musicPaused) return;

            _musicPaused = false;
            // Restores the stored level without consulting the duck count. The next duck request
            // or release brings the duck state back in line.
            var restore = Clamp01(_musicVolumeBeforePause <= 0f ? 1f : _musicVolumeBeforePause);
            _music.SetTargetVolume(restore, Math.Max(0, fadeInMs), FadeCurve.EqualPowerIn);
        }
    }

    /// <summary>Re-activates the output if any voice is active.</summary>
    public void EnsurePlaybackActive()
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // Builds the output if it is missing, then calls Play only when some voice is
                // active.
                EnsureOutputInitialized();
                StartPlaybackIfNeeded_NoLock();
            }
        });
    }

    public void StopLoopingSfx()
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // Raising the generation also drops a deferred music-to-loop handoff that is still
                // decoding.
                _loopingSfxEpoch++;
                // Fades over the slot's default: 150 ms, or the handoff time the slot was created
                // with.
                _loopingSfx?.BeginStop(0, FadeCurve.Linear);
                _loopingSfx = null;
            }
        });
    }

    public Task StopLoopingSfxSoftAsync(TimeSpan fadeOut)
    {
        return RunOnUiThreadAsync(() =>
        {
            lock (_lock)
            {
                // When no loop is active, this returns before raising the generation, so a pending
                // deferred handoff survives the call.
                if (_loopingSfx == null)
                    return Task.CompletedTask;

                _loopingSfxEpoch++;
                var ms = Math.Max(0, (int)fadeOut.TotalMilliseconds);
                _loopingSfx.BeginStop(ms, FadeCurve.EqualPowerOut);
                _loopingSfx = null;
                return Task.Delay(ms);
            }
        });
    }

    /// <summary>
    /// Adjusts the looping SFX fader (e.g. brief duck for narration, or restore after).
    /// </summary>
    public void SetLoopingSfxTargetVolume(float targetVolume, int fadeMs = 120, bool equalPower = true)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                if (_loopingSfx == null) return;
                // Replaces any ramp already running on the slot, including a fade-in, starting
                // from the current level.
                _loopingSfx.SetTargetVolume(targetVolume, Math.Max(0, fadeMs),
                    equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear);
            }
        });
    }

    public void StopAllOneShotSfx(bool flushOutputIfNoMusic)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // Only the general one-shot list is affected; stoppable, ambient, UI and
                // announcement voices keep playing. BeginStop(0) gives each slot its own default
                // fade, for example 120 ms for PlayOneShot voices and 200 ms for soft ones.
                foreach (var ws in _oneShots)
                {
                    try { ws.BeginStop(0, FadeCurve.Linear); }
                    catch { /* ignore */ }
                }
                // The list is emptied at once while the slots are still fading. Their later end
                // callbacks call Remove on a list that no longer holds them, which has no effect.
                _oneShots.Clear();
            }
        });
    }

    /// <summary>
    /// Fades out any currently playing one-shots (e.g. last-answer &quot;panic&quot; loop)
    /// with an equal-power ramp so short dramatic samples do not cut hard.
    /// </summary>
    public Task StopAllOneShotSfxSoftAsync(TimeSpan fadeOut, bool flushOutputIfNoMusic = false)
    {
        return RunOnUiThreadAsync(() =>
        {
            lock (_lock)
            {
                // With a zero fadeOut, each slot falls back to its own default fade even though
                // the returned Task completes immediately.
                var ms = Math.Max(0, (int)fadeOut.TotalMilliseconds);

                foreach (var ws in _oneShots)
                {
                    try { ws.BeginStop(ms, FadeCurve.EqualPowerOut); }
                    catch { /* ignore */ }
                }
                _oneShots.Clear();

                // Also soft-stop the stoppable one-shot channel.
                try { _stoppableOneShot?.BeginStop(ms, FadeCurve.EqualPowerOut); }
                catch { /* ignore */ }
                _stoppableOneShot = null;

                return ms <= 0 ? Task.CompletedTask : Task.Delay(ms);
            }
        });
    }

    /// <summary>
    /// One-shot SFX that can be stopped early. Only one stoppable voice at a time.
    /// </summary>
    public void StartStoppableOneShotSfx(string path)
    {
        RunOnUiThread(() => StartStoppableOneShotSfxOnUi(path));
    }

    private void StartStoppableOneShotSfxOnUi(string path)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        Preload(path);

        lock (_lock)
        {
            EnsureOutputInitialized();

            // Stop any prior stoppable one-shot and wire EOF to clear the slot.
            _loopingSfx?.BeginStop(DefaultLoopStopWhenEntranceMs, FadeCurve.EqualPowerOut);
            _loopingSfx = null;
            // The old stoppable slot fades over 120 ms. The field is overwritten below rather than
            // cleared, and the old slot's end callback leaves the new one alone because it
            // compares references.
            _stoppableOneShot?.BeginStop(StoppableOneShotReplaceFadeMs, FadeCurve.EqualPowerOut);
            // Always streams from a reader opened here inside the lock; this method does not read
            // from the cache that Preload fills.
            var src = CreateNonLoopingFileProvider(path);
            RequestMusicDuck_NoLock();
            // Starts at full volume with no fade-in, ducks music until it ends or is stopped, and
            // fades out over 200 ms by default.
            var slot = new FadeSlot(src, _mixer!, 1f, 1f, 0, DefaultLoopStopWhenEntranceMs, src as IDisposable,
                ReleaseMusicDuckAsync);
            _stoppableOneShot = slot;
            slot.BeginStart(FadeCurve.Linear);

            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    if (ReferenceEquals(_stoppableOneShot, slot))
                    {
                        _stoppableOneShot = null;
                    }
                }
            });

            StartPlaybackIfNeeded_NoLock();
        }
    }

    /// <summary>
    /// Stops the one-shot without waiting for playback to end (fade-out ms). Safe/no-op if idle.
    /// </summary>
    public void StopStoppableOneShotSfx(int fadeOutMs = 150, bool flushOutputIfNoMusic = false)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                try
                {
                    // A fadeOutMs of 0 means the slot's default fade. That is 200 ms for voices
                    // from the Start methods and the crossfade time for voices from
                    // CrossfadeStoppableOneShotSfxAsync.
                    _stoppableOneShot?.BeginStop(Math.Max(0, fadeOutMs), FadeCurve.EqualPowerOut);
                }
                catch { /* ignore */ }

                // Allow re-start if needed.
                _stoppableOneShot = null;
            }
        });
    }

    public void StopUiClicks(int fadeOutMs = 0)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // The default of 0 gives each click its own 40 ms fade rather than a hard cut.
                var ms = Math.Max(0, fadeOutMs);
                foreach (var ws in _uiOneShots)
                {
                    try { ws.BeginStop(ms, FadeCurve.EqualPowerOut); }
                    catch { /* ignore */ }
                }
                _uiOneShots.Clear();
            }
        });
    }

    /// <summary>
    /// Stoppable one-shot SFX with a soft entrance (e.g. phone-a-friend) and a target mix level.
    /// </summary>
    public Task StartStoppableOneShotSfxSoftAsync(string path, TimeSpan fadeIn, float targetVolume = 1f,
        bool equalPower = true)
    {
        return RunOnUiThreadAsync(() => StartStoppableOneShotSfxSoftAsyncOnUi(path, fadeIn, targetVolume, equalPower));
    }

    private Task StartStoppableOneShotSfxSoftAsyncOnUi(string path, TimeSpan fadeIn, float targetVolume, bool equalPower)
    {
        if (!IsEnabled) return Task.CompletedTask;
        if (!AudioPlaybackPaths.IsAvailable(path)) return Task.CompletedTask;
        Preload(path);

        lock (_lock)
        {
            EnsureOutputInitialized();
            var fadeInMs = Math.Max(0, (int)fadeIn.TotalMilliseconds);
            var inCurve = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;
            var outCurve = equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear;

            // The outgoing loop fades over at least 200 ms and the outgoing stoppable voice over
            // at least 120 ms, each stretched to the fade-in time if that is longer. For example,
            // a 500 ms fade-in gives both 500 ms.
            _loopingSfx?.BeginStop(Math.Max(DefaultLoopStopWhenEntranceMs, fadeInMs), outCurve);
            _loopingSfx = null;
            _stoppableOneShot?.BeginStop(Math.Max(StoppableOneShotReplaceFadeMs, fadeInMs), outCurve);

            var src = CreateNonLoopingFileProvider(path);
            RequestMusicDuck_NoLock();
            var slot = new FadeSlot(src, _mixer!, 0f, Clamp01(targetVolume), fadeInMs, DefaultLoopStopWhenEntranceMs,
                src as IDisposable, ReleaseMusicDuckAsync);
            _stoppableOneShot = slot;
            slot.BeginStart(inCurve);

            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    if (ReferenceEquals(_stoppableOneShot, slot))
                        _stoppableOneShot = null;
                }
            });

            StartPlaybackIfNeeded_NoLock();
            // Task.Delay(0) when the fade-in is zero, which completes at once.
            return Task.Delay(fadeInMs);
        }
    }

    /// <summary>Ordered audience/crowd one-shot: no start/stop frame trim, gentle equal-power entrance.</summary>
    public Task PlayOneShotSoftAsync(
        string path,
        TimeSpan fadeIn,
        float targetVolume = 1f,
        bool equalPower = true,
        Action? onCompleted = null)
    {
        return RunOnUiThreadAsync(() => PlayOneShotSoftAsyncOnUi(path, fadeIn, targetVolume, equalPower, onCompleted));
    }

    private Task PlayOneShotSoftAsyncOnUi(
        string path,
        TimeSpan fadeIn,
        float targetVolume,
        bool equalPower,
        Action? onCompleted)
    {
        if (!IsEnabled) return Task.CompletedTask;
        if (!AudioPlaybackPaths.IsAvailable(path)) return Task.CompletedTask;
        Preload(path);

        lock (_lock)
        {
            EnsureOutputInitialized();
            var fadeInMs = Math.Max(0, (int)fadeIn.TotalMilliseconds);
            var inCurve = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;

            // Streams from a new reader; unlike PlayOneShot, this path does not read from the
            // cache.
            var src = CreateNonLoopingFileProvider(path);
            RequestMusicDuck_NoLock();
            var slot = new FadeSlot(
                src,
                _mixer!,
                fadeInMs <= 0 ? Clamp01(targetVolume) : 0f,
                Clamp01(targetVolume),
                fadeInMs,
                DefaultLoopStopWhenEntranceMs,
                src as IDisposable,
                ReleaseMusicDuckAsync);
            _oneShots.Add(slot);
            slot.BeginStart(inCurve);

            // onCompleted runs after the list removal, on the pool thread that handled end of
            // stream, not through the gate. It does not run when a fade removes the voice before
            // its source ends.
            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    _oneShots.Remove(slot);
                }
                onCompleted?.Invoke();
            });

            StartPlaybackIfNeeded_NoLock();
            return fadeInMs <= 0 ? Task.CompletedTask : Task.Delay(fadeInMs);
        }
    }

    /// <summary>
    /// True authored SE crossfade: the new cue fades in while the old voice fades away over the same
    /// window, without dragging the background music with it.
    /// </summary>
    public Task CrossfadeStoppableOneShotSfxAsync(string path, TimeSpan crossfade, bool equalPower = true)
    {
        return RunOnUiThreadAsync(() => CrossfadeStoppableOneShotSfxAsyncOnUi(path, crossfade, equalPower));
    }

    private Task CrossfadeStoppableOneShotSfxAsyncOnUi(string path, TimeSpan crossfade, bool equalPower)
    {
        if (!IsEnabled) return Task.CompletedTask;
        if (!AudioPlaybackPaths.IsAvailable(path)) return Task.CompletedTask;
        Preload(path);

        lock (_lock)
        {
            EnsureOutputInitialized();
            var crossfadeMs = Math.Max(0, (int)crossfade.TotalMilliseconds);
            var outCurve = equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear;
            var inCurve = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;

            // The old loop and the old stoppable voice fade over exactly the crossfade time while
            // the new voice rises from 0 to 1 over the same window; with equal power, both are
            // about 0.707 halfway.
            _loopingSfx?.BeginStop(crossfadeMs, outCurve);
            _loopingSfx = null;
            _stoppableOneShot?.BeginStop(crossfadeMs, outCurve);

            var src = CreateNonLoopingFileProvider(path);
            RequestMusicDuck_NoLock();
            // The target is fixed at full volume, and the default fade-out equals the crossfade
            // time.
            var slot = new FadeSlot(src, _mixer!, 0f, 1f, crossfadeMs, crossfadeMs, src as IDisposable, ReleaseMusicDuckAsync);
            _stoppableOneShot = slot;
            slot.BeginStart(inCurve);

            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    if (ReferenceEquals(_stoppableOneShot, slot))
                        _stoppableOneShot = null;
                }
            });

            StartPlaybackIfNeeded_NoLock();
            return Task.Delay(crossfadeMs);
        }
    }

    /// <summary>
    /// Long captured crowd audio as a stoppable ambience (not <c>waitForFinish</c> one-shot - that can
    /// stomp the main-question loop).
    /// </summary>
    public Task PlayAmbientOneShotAsync(
        string path,
        TimeSpan fadeIn,
        float targetVolume = 1f,
        bool equalPower = true)
    {
        return RunOnUiThreadAsync(() => PlayAmbientOneShotAsyncOnUi(path, fadeIn, targetVolume, equalPower));
    }

    public Task PlayAmbientOneShotsBundleAsync(
        IReadOnlyList<string> paths,
        TimeSpan fadeIn,
        float targetVolume = 1f,
        bool equalPower = true)
    {
        return RunOnUiThreadAsync(() => PlayAmbientOneShotsBundleAsyncOnUi(paths, fadeIn, targetVolume, equalPower));
    }

    /// <summary>Starts crowd layers in one mixer pass (hit + sweep + bed on the same frames).</summary>
    public Task PlayAmbientApplauseLayersAsync(
        IReadOnlyList<(string Path, float Volume, int Index)> layers,
        TimeSpan fadeIn,
        bool equalPower = true)
    {
        return RunOnUiThreadAsync(() => PlayAmbientApplauseLayersAsyncOnUi(layers, fadeIn, equalPower));
    }

    private Task PlayAmbientOneShotAsyncOnUi(
        string path,
        TimeSpan fadeIn,
        float targetVolume,
        bool equalPower)
    {
        if (!IsEnabled) return Task.CompletedTask;
        if (!AudioPlaybackPaths.IsAvailable(path)) return Task.CompletedTask;
        Preload(path);

        lock (_lock)
        {
            EnsureOutputInitialized();
            var fadeInMs = Math.Max(0, (int)fadeIn.TotalMilliseconds);
            var inCurve = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;

            // No duck request: ambience plays under unchanged music.
            var src = CreateNonLoopingFileProvider(path);
            var slot = new FadeSlot(
                src,
                _mixer!,
                fadeInMs <= 0 ? Clamp01(targetVolume) : 0f,
                Clamp01(targetVolume),
                fadeInMs,
                DefaultLoopStopWhenEntranceMs,
                src as IDisposable,
                null);
            _ambientOneShots.Add(slot);
            slot.BeginStart(inCurve);

            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    _ambientOneShots.Remove(slot);
                }
            });

            StartPlaybackIfNeeded_NoLock();
            return fadeInMs <= 0 ? Task.CompletedTask : Task.Delay(fadeInMs);
        }
    }

    private Task PlayAmbientOneShotsBundleAsyncOnUi(
        IReadOnlyList<string> paths,
        TimeSpan fadeIn,
        float targetVolume,
        bool equalPower)
    {
        // A null or empty list returns without effect; unavailable paths in the list are skipped
        // one by one.
        if (!IsEnabled || paths == null || paths.Count == 0)
            return Task.CompletedTask;

        foreach (var p in paths)
            Preload(p);

        lock (_lock)
        {
            EnsureOutputInitialized();
            var fadeInMs = Math.Max(0, (int)fadeIn.TotalMilliseconds);
            var inCurve = equalPower ? FadeCurve.EqualPowerIn : FadeCurve.Linear;
            var volume = Clamp01(targetVolume);
            // All layers share one volume and one fade and are created in a single locked pass.
            // Each removes itself from the ambient list when its source ends.
            foreach (var path in paths)
            {
                if (!AudioPlaybackPaths.IsAvailable(path))
                    continue;
                var src = CreateNonLoopingFileProvider(path);
                var slot = new FadeSlot(
                    src,
                    _mixer!,
                    fadeInMs <= 0 ? volume : 0f,
                    volume,
                    fadeInMs,
                    DefaultLoopStopWhenEntranceMs,
                    src as IDisposable,
                    null);
                _ambientOneShots.Add(slot);
                slot.BeginStart(inCurve);
                slot.BeginStopOnEnd(() =>
                {
                    lock (_lock)
                    {
                        _ambientOneShots.Remove(slot);
                    }
                });
            }

            StartPlaybackIfNeeded_NoLock();
            return fadeInMs <= 0 ? Task.CompletedTask : Task.Delay(fadeInMs);
        }
    }

    private Task PlayAmbientApplauseLayersAsyncOnUi(
        IReadOnlyList<(string Path, float Volume, int Index)> layers,
        TimeSpan fadeIn,
        bool equalPower)
    {
        if (!IsEnabled || layers == null || layers.Count == 0)
            return Task.CompletedTask;

        foreach (var layer in layers)
            Preload(layer.Path);

        lock (_lock)
        {
            EnsureOutputInitialized();
            // Each layer starts at its own clamped volume with no fade-in, so the returned Task is
            // already complete.
            foreach (var layer in layers)
            {
                if (!AudioPlaybackPaths.IsAvailable(layer.Path))
                    continue;
                var vol = Clamp01(layer.Volume);
                var src = CreateNonLoopingFileProvider(layer.Path);
                var slot = new FadeSlot(src, _mixer!, vol, vol, 0, DefaultLoopStopWhenEntranceMs, src as IDisposable, null);
                _ambientOneShots.Add(slot);
                slot.BeginStart(FadeCurve.Linear);
                slot.BeginStopOnEnd(() =>
                {
                    lock (_lock)
                    {
                        _ambientOneShots.Remove(slot);
                    }
                });
            }

            StartPlaybackIfNeeded_NoLock();
            return Task.CompletedTask;
        }
    }

    public bool IsAmbientOneShotActive()
    {
        lock (_lock)
            return _ambientOneShots.Count > 0;
    }

    public void StopAmbientOneShot(int fadeOutMs = 500)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // Fades every ambient layer, over 500 ms by default, and empties the list at once,
                // so IsAmbientOneShotActive reports false while they are still fading.
                var ms = Math.Max(0, fadeOutMs);
                foreach (var ws in _ambientOneShots)
                {
                    try { ws.BeginStop(ms, FadeCurve.EqualPowerOut); }
                    catch { /* ignore */ }
                }
                _ambientOneShots.Clear();
            }
        });
    }

    /// <summary>
    /// Plays an announcement WAV on its own channel (separate from stoppable one-shots and
    /// looping music), so narration never collides with cue SFX.
    /// </summary>
    public void PlayAnnouncementWav(byte[] bytes)
    {
        RunOnUiThread(() => PlayAnnouncementWavOnUi(bytes));
    }

    private void PlayAnnouncementWavOnUi(byte[] bytes)
    {
        // Arrays shorter than the 44-byte canonical WAV header are rejected before decoding.
        if (!IsEnabled || bytes == null || bytes.Length < 44) return;
        CachedAudio audio;
        try
        {
            // Decoded on the calling thread before the lock and never stored in the path cache.
            // WaveFileReader accepts only WAV data, so other formats end in the logged failure.
            audio = CachedAudio.LoadFromWavBytes(bytes, _mixFormat);
        }
        catch (Exception ex)
        {
            try { WerWirdMillionaer.Utils.Log.AudioWarn("PlayAnnouncementWav decode failed: {0}", ex.Message); }
            catch { /* logging only */ }
            return;
        }

        lock (_lock)
        {
            EnsureOutputInitialized();
            _announcementOneShot?.BeginStop(120, FadeCurve.EqualPowerOut);
            var provider = new CachedOneShotSampleProvider(audio);
            // Full volume, no fade-in, a 120 ms default fade-out, no disposable and no duck. The
            // previous announcement overlaps during its 120 ms fade.
            var slot = new FadeSlot(provider, _mixer!, 1f, 1f, 0, 120, null, null);
            _announcementOneShot = slot;
            slot.BeginStart(FadeCurve.Linear);

            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    if (ReferenceEquals(_announcementOneShot, slot))
                    {
                        _announcementOneShot = null;
                    }
                }
            });

            StartPlaybackIfNeeded_NoLock();
        }
    }

    /// <summary>Stops an in-flight announcement (e.g. quitting). Safe/no-op if idle.</summary>
    public void StopAnnouncement(int fadeOutMs = 150)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                try
                {
                    // A fadeOutMs of 0 means the slot's 120 ms default.
                    _announcementOneShot?.BeginStop(Math.Max(0, fadeOutMs), FadeCurve.EqualPowerOut);
                }
                catch { /* ignore */ }
                _announcementOneShot = null;
            }
        });
    }

    /// <summary>Ramps all ambient one-shots to a target volume.</summary>
    public void SetAmbientOneShotTargetVolume(float targetVolume, int fadeMs, bool equalPower = true)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                var curve = equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear;
                // Reaches only layers still in the list. Layers already stopped have been removed
                // and keep fading out.
                foreach (var ws in _ambientOneShots)
                    ws.SetTargetVolume(Clamp01(targetVolume), Math.Max(0, fadeMs), curve);
            }
        });
    }

    /// <summary>Sets the target volume for all regular one-shot players. Fades smoothly.</summary>
    public void SetAllOneShotVolumes(float targetVolume, int fadeMs, bool equalPower = true)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                var curve = equalPower ? FadeCurve.EqualPowerOut : FadeCurve.Linear;
                // Reaches only voices currently in the list; a one-shot started afterwards still
                // begins at its own volume.
                foreach (var ws in _oneShots)
                    ws.SetTargetVolume(Clamp01(targetVolume), Math.Max(0, fadeMs), curve);
            }
        });
    }

    private void PlayUiClickOnUi(string path)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        Preload(path);

        // UI clicks always play from the decoded cache so they stay instant; skip the click if it cannot be decoded.
        CachedAudio? cached;
        // Decodes synchronously on first use; later clicks for the path reuse the cached array.
        if (!_cache.TryGetValue(path, out cached))
        {
            try
            {
                cached = CachedAudio.Load(path, _mixFormat);
                _cache.TryAdd(path, cached);
            }
            catch
            {
                return;
            }
        }

        lock (_lock)
        {
            EnsureOutputInitialized();
            ISampleProvider src = new CachedOneShotSampleProvider(cached);
            // Fixed 0.4 gain, no fade-in and a 40 ms default fade-out. Clicks never duck music,
            // and several can overlap.
            var slot = new FadeSlot(src, _mixer!, 0.4f, 0.4f, 0, 40, null, null);
            _uiOneShots.Add(slot);
            slot.BeginStart(FadeCurve.Linear);
            slot.BeginStopOnEnd(() =>
            {
                lock (_lock)
                {
                    _uiOneShots.Remove(slot);
                }
            });

            StartPlaybackIfNeeded_NoLock();
        }
    }

    private void PlayOneShot(string path, TimeSpan? stopAfter)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;
        // Prefer cached audio for faster one-shots and to avoid repeatedly opening small SFX files.
        // If the cache load fails, we fall back to streaming.
        CachedAudio? cached;
        if (!_cache.TryGetValue(path, out cached))
        {
            try { cached = CachedAudio.Load(path, _mixFormat); _cache.TryAdd(path, cached); }
            catch { cached = null; }
        }

        lock (_lock)
        {
            EnsureOutputInitialized();

            ISampleProvider provider;
            IDisposable? disposable = null;
            if (cached != null)
            {
                // Each play gets its own read position over the shared cached array, so the same
                // clip can overlap itself.
                var src = new CachedOneShotSampleProvider(cached);
                provider = src;
            }
            else
            {
                var src = CreateNonLoopingFileProvider(path);
                provider = src;
                disposable = src as IDisposable;
            }

            RequestMusicDuck_NoLock();
            // Full volume, no fade-in and a 120 ms default fade-out. The voice ducks music until
            // it ends or is cut.
            var slot = new FadeSlot(provider, _mixer!, 1f, 1f, 0, 120, disposable, ReleaseMusicDuckAsync);
            _oneShots.Add(slot);
            slot.BeginStart(FadeCurve.Linear);

            // A positive stopAfter hands end handling to StopOneShotAfterAsync, which registers
            // the same end callback plus a timed fade.
            if (stopAfter.HasValue && stopAfter.Value > TimeSpan.Zero)
            {
                _ = StopOneShotAfterAsync(slot, stopAfter.Value);
            }
            else
            {
                slot.BeginStopOnEnd(() =>
                {
                    lock (_lock)
                    {
                        _oneShots.Remove(slot);
                    }
                });
            }

            StartPlaybackIfNeeded_NoLock();
        }
    }

    /// <summary>One-shot starting at <paramref name="startOffset"/>.</summary>
    internal void PlaySfxFrom(string path, TimeSpan? stopAfter, TimeSpan startOffset)
    {
        if (!IsEnabled) return;
        if (!AudioPlaybackPaths.IsAvailable(path)) return;

        CachedAudio? cached;
        if (!_cache.TryGetValue(path, out cached))
        {
            try { cached = CachedAudio.Load(path, _mixFormat); _cache.TryAdd(path, cached); }
            catch { cached = null; }
        }

        lock (_lock)
        {
            EnsureOutputInitialized();

            ISampleProvider provider;
            IDisposable? disposable = null;
            if (cached != null)
            {
                // The offset is floored to whole frames before multiplying by channels: 1.25 s →
                // 55,125 frames → 110,250 samples. An offset past the clip makes the first read
                // return 0, so the voice ends at once.
                var offsetSamples = (int)(startOffset.TotalSeconds * _mixFormat.SampleRate) * _mixFormat.Channels;
                provider = new CachedOneShotSampleProvider(cached, offsetSamples);
            }
            else
            {
                var reader = CreateReader(path);
                if (startOffset > TimeSpan.Zero)
                {
                    // Streaming seeks in the reader's own format: seconds × average bytes per
                    // second, rounded down to a whole block so it lands on a frame boundary, then
                    // clamped to the stream length. A failed seek leaves playback at the start.
                    var bytePointer = (long)(startOffset.TotalSeconds * reader.WaveFormat.AverageBytesPerSecond);
                    bytePointer -= bytePointer % reader.WaveFormat.BlockAlign;
                    try { reader.Position = Math.Min(bytePointer, reader.Length); }
                    catch { /* best effort */ }
                }
                // The channel and rate conversions wrap the reader after the seek, so resampling
                // begins at the seek point.
                ISampleProvider sp = EnsureChannels(reader.ToSampleProvider(), _mixFormat.Channels);
                sp = EnsureSampleRate(sp, _mixFormat.SampleRate);
                var src = new DisposableSampleProvider(sp, reader);
                provider = src;
                disposable = src as IDisposable;
            }

            RequestMusicDuck_NoLock();
            var slot = new FadeSlot(provider, _mixer!, 1f, 1f, 0, 120, disposable, ReleaseMusicDuckAsync);
            _oneShots.Add(slot);
            slot.BeginStart(FadeCurve.Linear);

            if (stopAfter.HasValue && stopAfter.Value > TimeSpan.Zero)
            {
                _ = StopOneShotAfterAsync(slot, stopAfter.Value);
            }
            else
            {
                slot.BeginStopOnEnd(() =>
                {
                    lock (_lock)
                    {
                        _oneShots.Remove(slot);
                    }
                });
            }

            StartPlaybackIfNeeded_NoLock();
        }
    }

    private async Task StopOneShotAfterAsync(FadeSlot slot, TimeSpan stopAfter)
    {
        // The end callback is registered before the delay, so a clip shorter than stopAfter still
        // removes itself.
        var ms = Math.Max(0, (int)stopAfter.TotalMilliseconds);

        slot.BeginStopOnEnd(() =>
        {
            lock (_lock)
            {
                _oneShots.Remove(slot);
            }
        });

        // Waits on a pool thread. When the timer fires, the slot fades over 160 ms only if its end
        // callback has not already removed it.
        try { await Task.Delay(ms).ConfigureAwait(false); } catch { /* ignore */ }

        lock (_lock)
        {
            if (_oneShots.Contains(slot))
            {
                slot.BeginStop(160, FadeCurve.EqualPowerOut);
                _oneShots.Remove(slot);
            }
        }
    }

    private void RequestMusicDuck_NoLock()
    {
        _musicDuckRefCount++;
        ApplyCurrentMusicDuck_NoLock();
    }

    private void ReleaseMusicDuck_NoLock()
    {
        // An extra release leaves the count at zero instead of going negative.
        if (_musicDuckRefCount > 0)
            _musicDuckRefCount--;

        ApplyCurrentMusicDuck_NoLock();
    }

    /// <summary>
    /// DisposeCore can run inside the mixer's Read on the output thread, in a pool-thread end
    /// callback, or synchronously under _lock. Posting through the gate moves the count change to
    /// wherever the gate runs it, where it then locks.
    /// </summary>
    private void ReleaseMusicDuckAsync()
        => RunOnUiThread(() => { lock (_lock) ReleaseMusicDuck_NoLock(); });

    private void ApplyCurrentMusicDuck_NoLock()
    {
        // A missing or paused music slot is left alone. The count is still kept, so the right
        // level is applied when music starts or at the next request or release.
        if (_music == null) return;
        if (_musicPaused) return;

        if (_musicDuckRefCount > 0)
        {
            // Each call restarts the ramp from the current level, so repeated requests while
            // already ducked just ramp toward 0.68 again.
            _music.SetTargetVolume(MusicDuckedVolume, MusicDuckFadeMs, FadeCurve.EqualPowerOut);
        }
        else
        {
            _music.SetTargetVolume(1f, MusicUnduckFadeMs, FadeCurve.EqualPowerIn);
        }
    }

    private void EnsureOutputInitialized()
    {
        // Each part is built only if it is missing, so this is cheap to call before every play.
        // The mixer and master volume survive output rebuilds and keep their inputs.
        if (_out != null && _mixer != null) return;

        if (_mixer == null)
        {
            _mixer = new MixingSampleProvider(_mixFormat) { ReadFully = true };
            // Permanent keep-alive input so the device stays running even when
            // no user one-shots are queued. Zero-output silence is inaudible.
            _keepAlive = new SilenceKeepAliveSampleProvider(_mixFormat);
            _mixer.AddMixerInput(_keepAlive);
        }

        if (_masterVol == null)
        {
            // Built with the stored master level.
            _masterVol = new VolumeSampleProvider(_mixer) { Volume = _masterVolLevel };
        }

        if (_out == null)
        {
            try
            {
                // Prefer the user-selected render device.
                using var device = AudioOutputSelector.GetRenderDevice();
                try { WerWirdMillionaer.Utils.Log.AudioInfo("AudioEngine output device: {0}", device.FriendlyName); } catch { /* logging only */ }

                // Shared mode, timer-driven (no event sync), 60 ms latency, on the device
                // AudioOutputSelector returns.
                _out = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: false, DefaultDeviceLatencyMs);
                _out.PlaybackStopped += OnPlaybackStopped;
                // _out is assigned before Init, so the catch can dispose a half-initialised
                // WasapiOut before falling back.
                _out.Init(_masterVol);
                try { WerWirdMillionaer.Utils.Log.AudioInfo("Audio output initialized: {0}", _out.GetType().Name); }
                catch { /* logging only */ }
            }
            catch
            {
                // Rescue path: WASAPI unavailable - fall back to WaveOutEvent.

                try { _out?.Dispose(); } catch { }
                // DeviceNumber −1 selects the Windows wave mapper, which is the default device. If
                // that assignment throws, a WaveOutEvent with default settings is used instead.
                try { _out = new WaveOutEvent() { DesiredLatency = DefaultDeviceLatencyMs, DeviceNumber = -1 }; }
                catch { _out = new WaveOutEvent() { DesiredLatency = DefaultDeviceLatencyMs }; }
                _out.PlaybackStopped += OnPlaybackStopped;
                _out.Init(_masterVol);
                try { WerWirdMillionaer.Utils.Log.AudioInfo("Audio output initialized (fallback): {0}", _out.GetType().Name); }
                catch { /* logging only */ }
            }
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // Only act if this is our current player (prevents re-entrancy on recreation).
                if (!ReferenceEquals(_out, sender)) return;

                // When playback stopped with an exception, the output is disposed and rebuilt. The
                // same mixer and master volume are reused, along with all their voices.
                if (e.Exception != null)
                {
                    try { WerWirdMillionaer.Utils.Log.AudioError("PlaybackStopped with error, recreating output", e.Exception); }
                    catch { /* logging only */ }

                    // Hard recreate so we can bind to the new default render device.
                    try { _out!.Dispose(); } catch { }
                    _out = null;
                    EnsureOutputInitialized();
                }

                // With no active voices, the rebuilt output stays idle until the next
                // StartPlaybackIfNeeded_NoLock.
                if (!HasActiveAudio_NoLock()) return;

                try
                {
                    if (_out?.PlaybackState != PlaybackState.Playing)
                        _out?.Play();
                }
                catch (Exception ex)
                {
                    try { WerWirdMillionaer.Utils.Log.AudioError("Playback restart failed, recreating output", ex); }
                    catch { /* logging only */ }
                    RecreateOutput_NoLock();
                }
            }
        });
    }

    private void StartPlaybackIfNeeded_NoLock()
    {
        // Nothing starts while every channel is empty; the keep-alive input alone never starts the
        // device.
        if (!HasActiveAudio_NoLock()) return;

        // Sleep/wake, device switches and long idle periods often leave the WASAPI session muted; force an audible session.

        if (_needsFreshOutput)
        {
            // Cleared before the teardown, so only the first playback in the engine's life reopens
            // the device. The output the caller's EnsureOutputInitialized just built is discarded
            // and built again.
            _needsFreshOutput = false;
            // Full device reopen on the first playback.
            try { _out?.Stop(); } catch { }
            try { _out?.Dispose(); } catch { }
            _out = null;
        }

        EnsureOutputInitialized();
        if (_out == null)
            return;

        // WindowsAudioSessionHelper.EnsureAppAudible(1f) is called before each Play and once more
        // 80 ms later.
        WindowsAudioSessionHelper.EnsureAppAudible(1f);
        try
        {
            // Play is called on every voice start, also when the device is already playing.
            _out.Play();
            if (!_loggedFirstPlayback)
            {
                _loggedFirstPlayback = true;
                try { WerWirdMillionaer.Utils.Log.AudioInfo("First audio playback started (output={0}, state={1})", _out.GetType().Name, _out.PlaybackState); }
                catch { /* logging only */ }
            }
        }
        catch (Exception ex)
        {
            try { WerWirdMillionaer.Utils.Log.AudioError("ActivateOutput Play failed, recreating device", ex); }
            catch { /* logging only */ }
            // A failed Play leads to one full rebuild-and-play attempt whose errors are swallowed.
            RecreateOutput_NoLock();
        }

        ScheduleWindowsSessionRestore();
    }

    private void RecreateOutput_NoLock()
    {
        // Stop and Dispose errors are ignored so the rebuild always goes ahead; the mixer and its
        // voices are untouched.
        try { _out?.Stop(); }
        catch { }
        try { _out?.Dispose(); }
        catch { }
        _out = null;
        EnsureOutputInitialized();
        WindowsAudioSessionHelper.EnsureAppAudible(1f);
        try { _out?.Play(); }
        catch { }
        ScheduleWindowsSessionRestore();
    }

    /// <summary>NAudio output session metrics may lag WasapiOut.Play(); poll Windows once more shortly after.</summary>
    private static void ScheduleWindowsSessionRestore()
    {
        // Fire-and-forget on the thread pool; exceptions are swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(80).ConfigureAwait(false);
                WindowsAudioSessionHelper.EnsureAppAudible(1f);
            }
            catch { /* best effort */ }
        });
    }

    private bool HasActiveAudio_NoLock()
    {
        // Any channel field or non-empty list counts. Voices whose references were already
        // dropped, and that are only fading out, do not count.
        if (_music != null) return true;
        if (_loopingSfx != null) return true;
        if (_overlayLoopingSfx != null) return true;
        if (_stoppableOneShot != null) return true;
        if (_announcementOneShot != null) return true;
        if (_ambientOneShots.Count > 0) return true;
        if (_oneShots.Count > 0) return true;
        if (_uiOneShots.Count > 0) return true;
        return false;
    }

    // Unified non-looping WAV / file source: WAV use AudioFileReader, Vorbis/.ogg uses VorbisWaveReader.
    private ISampleProvider CreateNonLoopingFileProvider(string path)
    {
        // Opens a new reader per call, converts it to float samples, matches the mix format's
        // channel count and sample rate, and wraps the result so disposing the slot closes the
        // reader.
        WaveStream reader = CreateReader(path);
        ISampleProvider sp = reader.ToSampleProvider();
        sp = EnsureChannels(sp, _mixFormat.Channels);
        sp = EnsureSampleRate(sp, _mixFormat.SampleRate);
        return new DisposableSampleProvider(sp, reader);
    }

    private static WaveStream OpenWaveStream(string path)
    {
        // Server-delivered bytes take precedence over files on disk.
        if (ServerAudioBuffer.TryGet(path, out var bytes, out var ext))
            return OpenWaveStreamFromBytes(bytes, ext);

        return CreateFileReader(path);
    }

    private static WaveStream OpenWaveStreamFromBytes(byte[] bytes, string extension)
        => AudioPlaybackPaths.OpenWaveStreamFromBytes(bytes, extension);

    private static WaveStream CreateFileReader(string path)
    {
        // Only the .ogg extension, in any case, picks VorbisWaveReader; every other path goes to
        // AudioFileReader.
        return Path.GetExtension(path).ToLowerInvariant() == ".ogg"
            ? new VorbisWaveReader(path)
            : new AudioFileReader(path);
    }

    private static WaveStream CreateReader(string path) => OpenWaveStream(path);

    // Stereo <-> mono bridging

    private static ISampleProvider EnsureChannels(ISampleProvider source, int channels)
    {
        // Only 1↔2 channel conversions exist. A 6-channel file, for example, throws
        // NotSupportedException, which the try blocks around CachedAudio.Load treat like any
        // failed decode.
        if (source.WaveFormat.Channels == channels) return source;
        if (channels == 2 && source.WaveFormat.Channels == 1) return new MonoToStereoSampleProvider(source);
        if (channels == 1 && source.WaveFormat.Channels == 2) return new StereoToMonoSampleProvider(source);
        throw new NotSupportedException($"Channel conversion {source.WaveFormat.Channels} -> {channels} not supported.");
    }

    private static ISampleProvider EnsureSampleRate(ISampleProvider source, int sampleRate)
    {
        if (source.WaveFormat.SampleRate == sampleRate) return source;
        // Any other rate, for example 48 kHz, is resampled to 44.1 kHz by NAudio's WDL resampler.
        return new WdlResamplingSampleProvider(source, sampleRate);
    }

    private CachedAudio? GetOrLoadCached_NoLock(string path)
    {
        // Called with _lock held, so a cache miss decodes the whole file inside the lock. The
        // callers' earlier decode outside the lock normally makes this a hit.
        if (_cache.TryGetValue(path, out var c)) return c;

        try
        {
            var cached = CachedAudio.Load(path, _mixFormat);
            // On success the entry is stored with the indexer. A null return makes the caller use
            // the file looper instead.
            _cache[path] = cached;
            return cached;
        }
        catch
        {
            return null;
        }
    }

    public float MasterVolumeLevel => _masterVolLevel;

    public void SetMasterVolume(float volume)
    {
        RunOnUiThread(() =>
        {
            lock (_lock)
            {
                // Clamped to 0..1. If the master volume provider does not exist yet, the value is
                // applied when it is built.
                _masterVolLevel = Math.Clamp(volume, 0f, 1f);
                if (_masterVol != null)
                    _masterVol.Volume = _masterVolLevel;
            }
        });
    }

    // ── Disposal ──────────────────────────────────────────────────────────

    public void Dispose()
    {
        lock (_lock)
        {
            // The output is stopped and disposed before any voice is torn down.
            try { _out?.Stop(); } catch { }
            try { (_out as IDisposable)?.Dispose(); } catch { }
            _out = null;

            // −1 is not 0, so BeginStop skips the slot default, and Math.Max turns it into 0. The
            // slot drops to silence, leaves the mixer and disposes its source immediately, firing
            // any duck release.
            try { _music?.BeginStop(-1, FadeCurve.Linear); } catch { }
            _music = null;
            _loopingSfxEpoch++;
            try { _loopingSfx?.BeginStop(-1, FadeCurve.Linear); } catch { }
            _loopingSfx = null;
            foreach (var slot in _oneShots)
            {
                try { slot.BeginStop(-1, FadeCurve.Linear); } catch { }
            }
            _oneShots.Clear();
            foreach (var slot in _uiOneShots)
            {
                try { slot.BeginStop(-1, FadeCurve.Linear); } catch { }
            }
            _uiOneShots.Clear();
            try { _stoppableOneShot?.BeginStop(-1, FadeCurve.Linear); } catch { }

            _stoppableOneShot = null;
            foreach (var slot in _ambientOneShots)
            {
                try { slot.BeginStop(-1, FadeCurve.Linear); } catch { }
            }
            _ambientOneShots.Clear();

            _mixer = null;

            // CachedAudio.Dispose has nothing to release, so this loop and Clear simply drop the
            // decoded arrays for the garbage collector.
            foreach (var c in _cache)
            {
                try { c.Value.Dispose(); } catch { }
            }
            _cache.Clear();
        }
    }

    /// <summary>
    /// Selects the easing FadingSampleProvider applies; the seam crossfade inside the loop provider
    /// uses its own equal-power flag instead.
    /// </summary>
    private enum FadeCurve
    {
        Linear,
        /// <summary>Fade from attenuation to full using sine-in (soft start, constant-power crossfade).</summary>
        EqualPowerIn,
        /// <summary>Fade from full to attenuation using a cosine-based curve.</summary>
        EqualPowerOut,
    }

    public enum LoopPlaybackMode
    {
        /// <summary>Play the file from its start, then loop between the loop points.</summary>
        PlayFullThenLoop,
        /// <summary>Begin at loopStart; skip the intro.</summary>
        StartAtLoopStart,
    }

    // Helpers

    private static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
    /// <summary>
    /// Integer clamp the loop provider uses to keep loop indices within 0..length.
    /// </summary>
    private static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);

    /// <summary>
    /// Mixer input with its own fader. When stopped or finished it removes itself from the mixer,
    /// disposes its source and invokes the optional callback.
    /// </summary>
    private sealed class FadeSlot
    {
        private readonly MixingSampleProvider _mixer;
        /// <summary>
        /// Each slot owns a FadingSampleProvider around its input. The fader, not the input, is
        /// what gets added to and removed from the mixer.
        /// </summary>
        private readonly FadingSampleProvider _fader;
        /// <summary>
        /// Disposed once when the slot leaves the mixer. For streaming voices this closes the
        /// reader; for loop voices it is the loop provider.
        /// </summary>
        private readonly IDisposable? _keepAlive;
        /// <summary>
        /// Invoked once from DisposeCore. The engine passes ReleaseMusicDuckAsync here for ducking
        /// voices and null otherwise.
        /// </summary>
        private readonly Action? _onDisposed;

        /// <summary>
        /// _added keeps BeginStart from adding the fader twice and makes BeginStop do nothing
        /// before the first start. _disposed lets DisposeCore run at most once, whichever path
        /// reaches it first.
        /// </summary>
        private bool _added;
        private bool _disposed;

        /// <summary>
        /// Volumes are clamped to 0..1 and fade times to at least 0. The input is not added to the
        /// mixer until BeginStart.
        /// </summary>
        public FadeSlot(ISampleProvider input, MixingSampleProvider mixer, float initialVolume, float targetVolume,
            int fadeInMs, int fadeOutMs, IDisposable? keepAlive, Action? onDisposed)
        {
            _mixer = mixer;
            _keepAlive = keepAlive;
            _onDisposed = onDisposed;

            _fader = new FadingSampleProvider(input) { Volume = Clamp01(initialVolume) };
            TargetVolume = Clamp01(targetVolume);

            FadeInMs = Math.Max(0, fadeInMs);
            FadeOutMs = Math.Max(0, fadeOutMs);
        }

        public float TargetVolume { get; private set; }
        public int FadeInMs { get; }
        public int FadeOutMs { get; }

        /// <summary>
        /// Adds the fader on the first call only. With no fade-in the target is set directly;
        /// otherwise the fader ramps from its current volume, which on the first start is the
        /// initial volume.
        /// </summary>
        public void BeginStart(FadeCurve curve = FadeCurve.Linear)
        {
            if (!_added)
            {
                _mixer.AddMixerInput(_fader);
                _added = true;
            }

            if (FadeInMs <= 0)
            {
                _fader.Volume = TargetVolume;
                return;
            }

            _fader.FadeTo(TargetVolume, FadeInMs, curve);
        }

        /// <summary>
        /// Replaces any ramp already running, along with its completion callback. A slot that is
        /// fading out must not get a new target, and the engine drops its reference to a slot as
        /// soon as it calls BeginStop.
        /// </summary>
        public void SetTargetVolume(float newTarget, int fadeMs, FadeCurve curve)
        {
            TargetVolume = Clamp01(newTarget);

            if (fadeMs <= 0)
            {
                _fader.Volume = TargetVolume;
                return;
            }

            _fader.FadeTo(TargetVolume, fadeMs, curve);
        }

        /// <summary>
        /// A fadeMs of 0 means the slot's default FadeOutMs, and a negative value means an
        /// immediate stop. For example, BeginStop(0) on a slot built with a 150 ms fade-out fades
        /// over 150 ms, while BeginStop(−1) cuts at once. DisposeCore runs when the ramp reaches
        /// zero.
        /// </summary>
        public void BeginStop(int fadeMs, FadeCurve curve = FadeCurve.Linear)
        {
            if (!_added) return;

            var ms = fadeMs == 0 ? FadeOutMs : Math.Max(0, fadeMs);
            _fader.FadeTo(0f, ms, curve, DisposeCore);
        }

        /// <summary>
        /// The end callback disposes the slot first and then runs onEnd, both on a pool thread the
        /// fader starts.
        /// </summary>
        public void BeginStopOnEnd(Action? onEnd = null)
        {
            _fader.StopOnEnd(() =>
            {
                DisposeCore();
                onEnd?.Invoke();
            });
        }

        /// <summary>
        /// Each step has its own try block, so a failing removal or dispose still lets the duck
        /// release run.
        /// </summary>
        private void DisposeCore()
        {
            if (_disposed) return;
            _disposed = true;

            try { _mixer.RemoveMixerInput(_fader); }
            catch { /* ignore */ }

            try { _keepAlive?.Dispose(); }
            catch { /* ignore */ }

            try { _onDisposed?.Invoke(); }
            catch { /* ignore */ }
        }
    }

    // Sample provider with per-sample volume fades and an end-of-stream callback.

    private sealed class FadingSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;

        /// <summary>
        /// Ramp state is counted in interleaved samples. _fadeRemaining falls from _fadeTotal to 0
        /// by one per sample, so the two channels of a frame get adjacent steps of the ramp.
        /// </summary>
        private int _fadeRemaining;
        private int _fadeTotal;
        private float _fadeFrom;
        private float _fadeTo;
        private FadeCurve _curve;
        private Action? _onFadeFinished;

        /// <summary>
        /// Armed by StopOnEnd and cleared when the callback is taken, so it fires at most once.
        /// </summary>
        private bool _stopOnEnd;
        private Action? _onEnd;

        private float _volume = 1f;

        public FadingSampleProvider(ISampleProvider source)
        {
            _source = source;
            WaveFormat = source.WaveFormat;
        }

        public WaveFormat WaveFormat { get; }

        public float Volume
        {
            get => _volume;
            set => _volume = Clamp01(value);
        }

        /// <summary>
        /// Starts a new ramp from the current volume, discarding any running ramp and its callback.
        /// Example: 120 ms at 44.1 kHz stereo is 5,292 frames, or 10,584 samples. A fadeMs of 0 or
        /// less applies the target and runs onFinished before returning.
        /// </summary>
        public void FadeTo(float targetVolume, int fadeMs, FadeCurve curve, Action? onFinished = null)
        {
            _curve = curve;

            _fadeFrom = _volume;
            _fadeTo = Clamp01(targetVolume);

            // At least one sample, so the progress division in Read never divides by zero.
            _fadeTotal = Math.Max(1, MsToSamples(fadeMs, WaveFormat));
            _fadeRemaining = _fadeTotal;
            _onFadeFinished = onFinished;

            if (fadeMs <= 0)
            {
                _volume = _fadeTo;
                _fadeRemaining = 0;

                var fin = _onFadeFinished;
                _onFadeFinished = null;
                fin?.Invoke();
            }
        }

        public void StopOnEnd(Action onEnd)
        {
            _stopOnEnd = true;
            _onEnd = onEnd;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);
            // A short read marks end of stream. The callback goes to the thread pool, so engine
            // callbacks that take _lock do not run inside the mixer's Read.
            if (read < count && _stopOnEnd)
            {
                _stopOnEnd = false;
                var cb = _onEnd;
                _onEnd = null;
                if (cb != null) Task.Run(cb);
            }
            if (read <= 0)
            {
                return 0;
            }

            for (var i = 0; i < read; i++)
            {
                // Ramp steps advance only as samples are delivered, so a fade follows playback
                // time, not wall-clock time.
                if (_fadeRemaining > 0)
                {
                    // Progress toward target volume (0 at fade start, 1 at completion).
                    var t = 1f - (_fadeRemaining / (float)_fadeTotal);

                    float eased;
                    // At t = 0.5, EqualPowerIn gives sin(π/4) ≈ 0.707 and EqualPowerOut gives 1 −
                    // cos(π/4) ≈ 0.293, so a 1→0 fade also sits at 0.707. With matched lengths,
                    // the squared gains of the incoming and outgoing voices sum to about 1.
                    switch (_curve)
                    {
                        case FadeCurve.EqualPowerIn:
                            // 0 -> 1 along sine; constant power crossfade.
                            eased = (float)Math.Sin(t * (Math.PI / 2.0));
                            break;
                        case FadeCurve.EqualPowerOut:
                            // Monotonic ease-in for decay (cos maps t=0..1 cleanly to 1..0).
                            eased = 1f - (float)Math.Cos(t * (Math.PI / 2.0));
                            break;
                        default:
                            eased = t;
                            break;
                    }

                    _volume = _fadeFrom + (_fadeTo - _fadeFrom) * eased;
                    _fadeRemaining--;

                    // Snaps exactly to the target at the end and runs the callback inline on the
                    // reading thread; for BeginStop that callback is DisposeCore.
                    if (_fadeRemaining == 0)
                    {
                        _volume = _fadeTo;

                        var fin = _onFadeFinished;
                        _onFadeFinished = null;
                        fin?.Invoke();
                    }
                }

                // The volume is applied to every sample, not only during ramps.
                buffer[offset + i] *= _volume;
            }

            return read;
        }

        /// <summary>
        /// Frames are computed in double and multiplied by channels before truncation, and the
        /// result is never below 1.
        /// </summary>
        private static int MsToSamples(int ms, WaveFormat fmt)
        {
            var secs = Math.Max(0, ms) / 1000.0;
            var frames = secs * fmt.SampleRate;
            return Math.Max(1, (int)(frames * fmt.Channels));
        }
    }

    // Wraps a provider and disposes the underlying reader when disposed.

    private sealed class DisposableSampleProvider : ISampleProvider, IDisposable
    {
        private readonly ISampleProvider _inner;
        private readonly IDisposable _toDispose;

        /// <summary>
        /// toDispose is the reader at the bottom of the conversion chain whose samples inner
        /// delivers.
        /// </summary>
        public DisposableSampleProvider(ISampleProvider inner, IDisposable toDispose)
        {
            _inner = inner;
            _toDispose = toDispose;
        }

        public WaveFormat WaveFormat => _inner.WaveFormat;
        public int Read(float[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);

        public void Dispose()
        {
            try { _toDispose.Dispose(); }
            catch { /* ignore */ }
        }
    }

    // Non-looping playback of in-memory decoded samples.

    private sealed class CachedOneShotSampleProvider : ISampleProvider
    {
        /// <summary>
        /// Shares the cache's array without copying it; only the read position belongs to each
        /// voice.
        /// </summary>
        private readonly float[] _samples;
        private int _position;

        public CachedOneShotSampleProvider(CachedAudio audio, int startSampleOffset = 0)
        {
            _samples = audio.Samples;
            WaveFormat = audio.WaveFormat;
            // The start offset is clamped to 0..length, and an offset at or past the end gives an
            // immediate end of stream.
            _position = Math.Max(0, Math.Min(startSampleOffset, _samples.Length));
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            var available = _samples.Length - _position;
            var read = Math.Min(count, available);
            if (read <= 0) return 0;

            Array.Copy(_samples, _position, buffer, offset, read);
            _position += read;
            return read;
        }
    }

    // Whole file decoded to float samples in the mix format for sample-accurate crossfade looping.
    private sealed class CachedAudio : IDisposable
    {
        public float[] Samples { get; }
        public WaveFormat WaveFormat { get; }

        private CachedAudio(float[] samples, WaveFormat waveFormat)
        {
            Samples = samples;
            WaveFormat = waveFormat;
        }

        /// <summary>
        /// Uses the same OpenWaveStream lookup as streaming playback, and the reader is disposed as
        /// soon as decoding finishes.
        /// </summary>
        public static CachedAudio Load(string path, WaveFormat targetFormat)
        {
            using var reader = OpenWaveStream(path);
            return LoadFromReader(reader, targetFormat);
        }

        /// <summary>Decode from an in-memory buffer (e.g. verified streamed one-shot SFX).</summary>
        public static CachedAudio LoadFromBytes(byte[] data, string extension, WaveFormat targetFormat)
        {
            using var reader = OpenWaveStreamFromBytes(data, extension);
            return LoadFromReader(reader, targetFormat);
        }

        /// <summary>Decodes in-memory WAV bytes (e.g. announcements).</summary>
        public static CachedAudio LoadFromWavBytes(byte[] wavBytes, WaveFormat targetFormat)
        {
            // Wraps the byte array read-only without copying it.
            using var ms = new MemoryStream(wavBytes, writable: false);
            using var reader = new WaveFileReader(ms);
            return LoadFromReader(reader, targetFormat);
        }

        private static CachedAudio LoadFromReader(WaveStream reader, WaveFormat targetFormat)
        {
            ISampleProvider sp = reader.ToSampleProvider();
            sp = EnsureChannels(sp, targetFormat.Channels);
            sp = EnsureSampleRate(sp, targetFormat.SampleRate);

            // Capacity starts at 30 s of mix-format audio (2,646,000 floats) to limit regrowth.
            // Longer clips grow the list, and ToArray makes one final copy.
            var samples = new List<float>(targetFormat.SampleRate * targetFormat.Channels * 30);
            var buf     = new float[targetFormat.SampleRate * targetFormat.Channels]; // 1s read buffer
            int n;
            // Reads until the converted stream returns 0, so the whole clip ends up in memory. A
            // 3-minute track is about 15.9 million floats, roughly 64 MB.
            while ((n = sp.Read(buf, 0, buf.Length)) > 0)
            {
                for (var i = 0; i < n; i++) samples.Add(buf[i]);
            }

            return new CachedAudio(samples.ToArray(), targetFormat);
        }

        /// <summary>
        /// Nothing to release: the samples are an ordinary managed array.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Looping voice with crossfade at the loop seam (used for music and SFX loops).

    private sealed class CrossfadeLoopCachedSampleProvider : ISampleProvider, IDisposable
    {
        private readonly float[] _samples;
        private readonly WaveFormat _waveFormat;

        /// <summary>
        /// All positions and lengths are interleaved sample indices, not frames, and the loop
        /// points are kept on frame boundaries.
        /// </summary>
        private readonly int _length;
        private readonly int _loopStart;
        private readonly int _loopEnd;
        private readonly int _crossfadeSamples;
        private readonly int _earlyLeadSamples;
        private readonly bool _equalPower;
        private readonly LoopPlaybackMode _mode;
        /// <summary>
        /// _position is the next sample to read. _loopPhase flips once from the intro pass to the
        /// looping pass and never back.
        /// </summary>
        private int _position;
        private bool _loopPhase;

        public CrossfadeLoopCachedSampleProvider(
            CachedAudio audio,
            TimeSpan loopStart,
            TimeSpan loopEnd,
            int crossfadeMs,
            WaveFormat fmt,
            bool equalPower,
            LoopPlaybackMode mode,
            bool refineLoopHead,
            int earlyCrossfadeLeadMs)
        {
            _samples = audio.Samples;
            _waveFormat = fmt;
            _length = _samples.Length;

            // Example at 44.1 kHz stereo: loopStart 1 s → 88,200 and loopEnd 10 s → 882,000.
            // Points beyond the clip clamp to its length.
            var start = Clamp(TimeToSampleIndex(loopStart, fmt), 0, _length);
            var end = Clamp(TimeToSampleIndex(loopEnd, fmt), 0, _length);

            // Points that end up reversed or equal after clamping make the whole clip the loop.
            if (end <= start)
            {
                // Fallback: whole file as loop.
                start = 0;
                end = _length;
            }

            var spanSamples = Math.Max(1, end - start);

            // A crossfade as long as the span would overlap itself, so it is cut to half the span.
            // For example, a 1.5 s span (132,300 samples) keeps the 105,840 default, but a 1 s
            // span (88,200) drops it to 44,100.
            var xf = Math.Max(0, MsToSamples(crossfadeMs, fmt));
            if (xf >= spanSamples)
                xf = Math.Max(0, spanSamples / 2);

            // Tail trimming can shorten the span, so the crossfade cap is recomputed afterwards.
            if (refineLoopHead)
            {
                // Trim trailing near-silence from the loop tail.
                RefineLoopTail(_samples, fmt.Channels, ref start, ref end);

                spanSamples = Math.Max(1, end - start);
                if (xf >= spanSamples)
                    xf = Math.Max(0, spanSamples / 2);
            }

            // The lead is capped at half of what the crossfade leaves. With a span of 793,800 and
            // a crossfade of 105,840, the cap is 343,980, so the 90 ms lead of 7,938 samples is
            // kept; crossfade plus lead therefore stays shorter than the span.
            var early = Math.Max(0, MsToSamples(earlyCrossfadeLeadMs, fmt));
            var earlyLimit = Math.Max(0, (spanSamples - xf) / 2);
            if (early > earlyLimit)
                early = earlyLimit;

            _loopStart = start;
            _loopEnd = end;
            _crossfadeSamples = xf;
            _earlyLeadSamples = early;
            _equalPower = equalPower;
            _mode = mode;
            // StartAtLoopStart begins inside the loop with the intro skipped, and PlayFullThenLoop
            // reads from sample 0. In both modes, nothing after loopEnd is ever played.
            if (mode == LoopPlaybackMode.StartAtLoopStart)
            {
                _position = _loopStart;
                _loopPhase = true;
            }
            else
            {
                _position = 0;
                _loopPhase = false;
            }
        }

        public WaveFormat WaveFormat => _waveFormat;

        /// <summary>
        /// Always fills count because the loop never ends, so a looping slot leaves the mixer only
        /// through BeginStop.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            var written = 0;

            while (written < count)
            {
                var xf = _crossfadeSamples;
                var totalXfRegion = xf + _earlyLeadSamples;
                // Start of the seam region. Example: loopEnd 882,000 and a region of 105,840 +
                // 7,938 = 113,778 put the seam at 768,222. It is clamped to loopStart in case the
                // region would reach back past it.
                var earlyLoopStart = totalXfRegion > 0
                    ? Math.Max(_loopStart, _loopEnd - totalXfRegion)
                    : _loopEnd;

                // Attack pass
                if (!_loopPhase)
                {
                    // The intro runs straight to the seam start, and the loop phase takes over at
                    // that same sample, so the first seam is crossfaded like every later one.
                    var attackEnd = earlyLoopStart;
                    if (_position < attackEnd)
                    {
                        var take = Math.Min(count - written, attackEnd - _position);
                        if (take > 0)
                        {
                            Array.Copy(_samples, _position, buffer, offset + written, take);
                            _position += take;
                            written += take;
                            continue;
                        }
                    }

                    // Attack complete: start looping phase.
                    _loopPhase = true;
                    _position = earlyLoopStart;
                    continue;
                }

                // Loop phase pass with crossfade at loop end (early entry into main loop).
                if (totalXfRegion <= 0)
                {
                    // No crossfade: loop directly from loopEnd -> loopStart as tight as possible.
                    if (_position >= _loopEnd)
                        _position = _loopStart;

                    // Hard wrap: copies up to loopEnd and restarts at loopStart, splitting the
                    // copy across buffers as needed.
                    var take = Math.Min(count - written, _loopEnd - _position);
                    if (take <= 0)
                    {
                        _position = _loopStart;
                        continue;
                    }

                    Array.Copy(_samples, _position, buffer, offset + written, take);
                    _position += take;
                    written += take;
                    continue;
                }

                // Simple loop before crossfade region begins.
                if (_position < earlyLoopStart)
                {
                    var take = Math.Min(count - written, earlyLoopStart - _position);
                    if (take > 0)
                    {
                        Array.Copy(_samples, _position, buffer, offset + written, take);
                        _position += take;
                        written += take;
                        continue;
                    }
                    // Shouldn't happen, but keep logic consistent.
                }

                // Within crossfade region: interpolate between tail (earlyLoopStart+i) and head (loopStart+i).
                var xfIndex = _position - earlyLoopStart;
                // Offset k into the seam region. The output is tail[earlyLoopStart + k]·g1 +
                // head[loopStart + k]·g2, so by the end of the region the head has already played
                // its first region-length of samples.
                var xfRemain = totalXfRegion - xfIndex;
                var takeXf = Math.Min(count - written, xfRemain);

                // Per-sample interpolate (stop-point accurate).
                for (var i = 0; i < takeXf; i++)
                {
                    // t runs from 0 at the first seam sample to exactly 1 at the last; a
                    // one-sample region uses the head only.
                    var t = totalXfRegion <= 1 ? 1f : (xfIndex + i) / (float)(totalXfRegion - 1);
                    float g1, g2;

                    // Equal-power gains are both about 0.707 at t = 0.5, which keeps loudness
                    // steady when tail and head are uncorrelated; the linear option gives 0.5
                    // each.
                    if (_equalPower)
                    {
                        // Equal-power crossfade curve in [0..1].
                        g1 = (float)Math.Cos(t * (Math.PI / 2.0));
                        g2 = (float)Math.Sin(t * (Math.PI / 2.0));
                    }
                    else
                    {
                        g1 = 1f - t;
                        g2 = t;
                    }

                    var tailIndex = earlyLoopStart + xfIndex + i;
                    var headIndex = _loopStart + xfIndex + i;

                    // Safety clamp.
                    if (tailIndex >= _loopEnd) tailIndex = _loopEnd - 1;
                    if (headIndex >= _loopEnd) headIndex = _loopEnd - 1;

                    var tail = _samples[tailIndex];
                    var head = _samples[headIndex];

                    buffer[offset + written + i] = tail * g1 + head * g2;
                }

                _position += takeXf;
                written += takeXf;

                // When crossfade region is done: jump to new loop start right after head region (= loopStart + totalXfRegion).
                if (_position >= _loopEnd)
                {
                    // Continues right after the head part the seam already played. With loopStart
                    // 88,200 and a region of 113,778, the next read is at 201,978, so no head
                    // sample repeats.
                    _position = _loopStart + totalXfRegion;
                    if (_position >= _loopEnd)
                        _position = _loopStart; // tiny-file fallback
                }
            }

            return written;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Moves loopEnd back to the last frame with audible content (searching up to 22050 frames back),
        /// so a near-silent tail does not end up in the loop seam.
        /// </summary>
        private static void RefineLoopTail(float[] samples, int channels, ref int loopStart, ref int loopEnd)
        {
            channels = Math.Max(1, channels);
            const int maxSearchFrames = 22050;
            const float thresholdAbsSumPerFrame = 0.012f;

            var searchStart = Math.Max(loopStart + channels, loopEnd - maxSearchFrames * channels);
            // A frame counts as audible when its mean absolute sample is at least 0.012, and the
            // scan stops one frame short of loopStart. Example: 0.2 s of near-silence before
            // loopEnd moves it back about 8,820 frames. If the whole window is quiet, loopEnd
            // stays where it was.
            for (var idx = loopEnd - channels; idx >= searchStart; idx -= channels)
            {
                float sum = 0f;
                for (int ch = 0; ch < channels && idx + ch < samples.Length; ch++)
                    sum += Math.Abs(samples[idx + ch]);

                sum /= channels;
                if (sum < thresholdAbsSumPerFrame) continue;

                loopEnd = Math.Min(samples.Length, idx + channels);
                break;
            }

            // Keep a degenerate short clip from inverting the range.
            if (loopEnd <= loopStart + channels * 8) loopEnd = Math.Min(samples.Length, loopStart + channels * 8);
        }

        /// <summary>
        /// Truncates to whole frames before multiplying by channels, so the index is always
        /// frame-aligned; negative times count as 0.
        /// </summary>
        private static int TimeToSampleIndex(TimeSpan t, WaveFormat fmt)
        {
            var secs = Math.Max(0.0, t.TotalSeconds);
            var frames = secs * fmt.SampleRate;
            return (int)frames * fmt.Channels;
        }

        /// <summary>
        /// Same frame-aligned conversion. Unlike FadingSampleProvider.MsToSamples it can return 0,
        /// which turns off the crossfade or the lead.
        /// </summary>
        private static int MsToSamples(int ms, WaveFormat fmt)
        {
            var secs = Math.Max(0, ms) / 1000.0;
            var frames = secs * fmt.SampleRate;
            return (int)frames * fmt.Channels;
        }
    }

    // File-backed loop: decodes the file and reuses the cached loop logic.
    private sealed class CrossfadeLoopFileSampleProvider : ISampleProvider, IDisposable
    {
        /// <summary>
        /// Holds its own decode, which is not added to the engine cache, so each such voice decodes
        /// the file again.
        /// </summary>
        private readonly CachedAudio _cached;
        private readonly CrossfadeLoopCachedSampleProvider _inner;

        public CrossfadeLoopFileSampleProvider(string path, TimeSpan loopStart, TimeSpan loopEnd, int crossfadeMs, WaveFormat fmt, bool equalPower, LoopPlaybackMode mode, bool refineLoopHead, int earlyCrossfadeLeadMs)
        {
            // Full decode at construction through CachedAudio.Load, at the same cost as a cache
            // load; a decode exception leaves the constructor.
            _cached = CachedAudio.Load(path, fmt);
            _inner = new CrossfadeLoopCachedSampleProvider(_cached, loopStart, loopEnd, crossfadeMs, fmt, equalPower, mode, refineLoopHead, earlyCrossfadeLeadMs);
        }

        public WaveFormat WaveFormat => _inner.WaveFormat;
        public int Read(float[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);

        public void Dispose()
        {
            try { _cached.Dispose(); } catch { }
        }
    }
}
