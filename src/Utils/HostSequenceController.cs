/*
 * Runs a host entrance sequence as a small state machine in _stage: 0 idle, 1 intro, 2
 * pre-entrance, 3 after the entrance is triggered. StartIntroAsync loads settings, silences the
 * bus, starts the intro sound and schedules a background crossfade to the pre sound near the
 * intro's end. TriggerEntranceAsync then crossfades into the entrance sound. _token increases with
 * each step, so a delayed step that finds a newer one has started does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Infrastructure.Audio;

namespace WerWirdMillionaer.Utils
{
    public sealed class HostSequenceController
    {
        private readonly AudioBus _bus;

        private HostSequenceSettings _settings = new();
        private int _stage;
        /// <summary>
        /// Each step captures the new value; a step compares it later to tell whether it is still
        /// the latest.
        /// </summary>
        private int _token;

        public HostSequenceController(AudioBus bus)
        {
            _bus = bus;
        }

        public bool IsIdle => _stage == 0;
        public bool IsInIntro => _stage == 1;
        public bool IsInPre => _stage == 2;

        public async Task StartIntroAsync()
        {
            // Atomically moves the stage from 0 to 1, so the call returns at once unless the
            // controller is idle.
            if (Interlocked.CompareExchange(ref _stage, 1, 0) != 0)
                return;

            HostSequenceSettings loadedSettings;
            try
            {
                loadedSettings = await HostSequenceSettingsLoader.LoadAsync().ConfigureAwait(false);
            }
            catch
            {
                // A failed settings load returns the controller to idle before rethrowing.
                _stage = 0;
                throw;
            }
            _settings = loadedSettings;

            // Everything else on the bus is stopped first, each stop guarded so one failure does
            // not block the intro.
            try { _bus.StopAllOneShotSfx(true); } catch { }
            try { _bus.StopLoopingSfx(); } catch { }
            try { _bus.StopMusic(); } catch { }

            _stage = 1;
            var myToken = ++_token;

            await _bus.StartStoppableOneShotSfxSoftAsync(
                _settings.IntroKey,
                _settings.TinyFadeIn,
                1f,
                true
            ).ConfigureAwait(false);

            // Timed so the crossfade ends with the intro: a 30 s intro and a 900 ms crossfade
            // start it at 29.1 s, and a crossfade longer than the intro starts it at once.
            var fadeStart = _settings.IntroDuration - _settings.IntroToPreCrossfade;
            if (fadeStart < TimeSpan.Zero)
                fadeStart = TimeSpan.Zero;

            _ = Task.Run(async () =>
            {
                try
                {
                    if (fadeStart > TimeSpan.Zero)
                        await Task.Delay(fadeStart).ConfigureAwait(false);

                    // Does nothing if the stage or token changed during the wait.
                    if (_stage != 1 || myToken != _token)
                        return;

                    _stage = 2;

                    try
                    {
                        await _bus.CrossfadeStoppableOneShotSfxAsync(
                            _settings.PreKey,
                            _settings.IntroToPreCrossfade,
                            true
                        ).ConfigureAwait(false);
                    }
                    catch
                    {
                        // If the crossfade fails, the pre sound is started directly without a
                        // fade.
                        try
                        {
                            _bus.StartStoppableOneShotSfx(_settings.PreKey);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    // Any other failure in the background step drops the controller back to idle.
                    _stage = 0;
                }
            });
        }

        /// <summary>
        /// Acts only in stage 2, and moves the stage to 3 only if nothing newer ran during the
        /// crossfade. A failed crossfade falls back to a hard start of the entrance sound.
        /// </summary>
        public async Task TriggerEntranceAsync()
        {
            if (_stage != 2)
                return;

            var myToken = ++_token;

            try
            {
                await _bus.CrossfadeStoppableOneShotSfxAsync(
                    _settings.EntranceKey,
                    _settings.PreToEntranceCrossfade,
                    true
                ).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    _bus.StartStoppableOneShotSfx(_settings.EntranceKey);
                }
                catch
                {
                }
            }

            if (_stage == 2 && myToken == _token)
                _stage = 3;
        }
    }
}
