using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Vorbis;

namespace WerWirdMillionaer.Infrastructure.Audio
{
	/// <summary>
	/// Zentraler Audio-Bus: Preload, Key-Map, Play-API.
	/// </summary>
	public sealed class AudioBus : IDisposable
	{
		private readonly Soundsets.SoundsetManager _soundsets;
		private readonly AudioEngine _engine;
		private readonly DirectSoundPlayer _direct = new();
		private readonly ConcurrentDictionary<string, (TimeSpan Start, TimeSpan End)> _audibleRegionCache = new(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, byte> _audibleRegionProbePending = new(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, TimeSpan> _durationByKey = new(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, byte> _durationProbePending = new(StringComparer.OrdinalIgnoreCase);
		private static readonly SemaphoreSlim AudioAnalysisGate = new(1, 1);
		internal static readonly TimeSpan DurationProbePlaceholder = TimeSpan.FromSeconds(5);

		private static readonly string[] CriticalKeys = new[]
		{
			"music.intro",
			"sfx.host.pre_entrance",
			"sfx.host.entrance"
		};
		private static readonly string[] StartupWarmupKeys = new[]
		{
			"music.intro",
 			"sfx.host.pre_entrance",
 			"sfx.host.entrance",
			"sfx.intro.hotseat",
			"sfx.lightsdown",
			"music.questions.1_5",
			"sfx.misc.click",
			"music.startup",
			"sfx.studio.applause",
			"sfx.studio.applause_2",
			"sfx.studio.applause.01",
			"sfx.studio.applause.02",
		};
		private static readonly string[] HostIntroWarmupKeys = new[]
		{
			"music.intro",
			"sfx.host.pre_entrance",
			"sfx.host.entrance",
			"sfx.studio.applause",
			"sfx.studio.applause_2",
			"sfx.studio.applause.01",
			"sfx.studio.applause.02"
		};

		/// <summary>
		/// Manifest-Schlüssel der Regel-Seite.
		/// </summary>
		public const string RulesBedKey = "sfx.misc.rules";

		/// <summary>
		/// Schaltet die Audioausgabe ein oder aus.
		/// </summary>
		public bool IsEnabled
		{
			get => _engine.IsEnabled;
			set => _engine.IsEnabled = value;
		}

		public float MasterVolume => _engine.MasterVolumeLevel;

		public void SetMasterVolume(float volume)
		{
			_engine.SetMasterVolume(volume);
		}
		public AudioBus(WerWirdMillionaer.Infrastructure.Soundsets.SoundsetManager soundsets)
		{
			_soundsets = soundsets;
			_engine = new AudioEngine();
		}

		public void PreloadSfx(string key)
		{
			if (!IsEnabled)
			{
				return;
			}

			try
			{
				if (!TryResolvePath(key, out var p))
				{
					return;
				}
				_engine.Preload(p);
			}
			catch { }
		}

		public void PlaySfxNow(string key)
		{
			if (!IsEnabled)
			{
				return;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				try { Utils.Log.AudioWarn("PlaySfxNow skipped, missing key={0} path={1}", key, p ?? "(null)"); } catch { }
				return;
			}

			PreloadSfx(key);
			TimeSpan? stopAfter = null;
			if (_soundsets.TryGetStopAfterMs(key, out var stopMs) && stopMs > 0)
			{
				stopAfter = TimeSpan.FromMilliseconds(stopMs);
			}
			if (key.StartsWith("lifeline.", StringComparison.OrdinalIgnoreCase))
				_engine.PlayLifeline(p, stopAfter);
			else
				_engine.PlaySfx(p, stopAfter);
			EnsurePlaybackActive();
		}

		/// <summary>
		/// Async version preloads non-blocking.
		/// </summary>
		public async Task PlayAsync(string key)
		{
			if (!IsEnabled)
			{
				return;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				try { Utils.Log.AudioWarn("PlayAsync skipped, missing key={0} path={1}", key, p ?? "(null)"); } catch { }
				return;
			}

			await _engine.EnsurePreloadedAsync(p).ConfigureAwait(false);
			TimeSpan? stopAfter = null;
			if (_soundsets.TryGetStopAfterMs(key, out var stopMs) && stopMs > 0)
			{
				stopAfter = TimeSpan.FromMilliseconds(stopMs);
			}
			if (key.StartsWith("lifeline.", StringComparison.OrdinalIgnoreCase))
				_engine.PlayLifeline(p, stopAfter);
			else
				_engine.PlaySfx(p, stopAfter);
			EnsurePlaybackActive();
		}

		/// <summary>
		/// Pre-resolve and cache the startup music file so the first Play is fast.
		/// Does not start playback. Safe to call ahead of menu navigation.
		/// </summary>
		public async Task WarmupStartupMusicAsync()
		{
			if (!IsEnabled)
			{
				return;
			}
			try
			{
				if (!TryResolvePath("music.startup", out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{
					try { Utils.Log.AudioWarn("WarmupStartupMusic: file missing at {0}", p ?? "(null)"); } catch { }
					return;
				}
				await _engine.EnsurePreloadedAsync(p).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				try { Utils.Log.AudioError("WarmupStartupMusic failed", ex); } catch { }
			}
		}

		/// <summary>
		/// Startet die Menümusik als Schleife, sofern die übergebene Wiedergabe-Epoche noch gültig ist.
		/// </summary>
		public bool StartGameMenuMusicLoop(int gameMenuPlaybackEpoch)
		{
			if (!IsEnabled || GameMenuMusicController.ShouldRejectPlayback(gameMenuPlaybackEpoch))
			{
				return false;
			}

			try
			{
				if (!StartSfxLoopAtLoopStart("music.startup", gameMenuPlaybackEpoch))
				{
					return false;
				}

				EnsurePlaybackActive();
				return IsGameMenuMusicLoopActive();
			}
			catch (Exception ex)
			{
				try { Utils.Log.AudioError("StartGameMenuMusicLoop failed", ex); } catch { }
				return false;
			}
		}

		/// <summary>Prüft, ob ein LoopingSfx-Loop aktiv ist.</summary>
		public bool IsLoopingSfxActive()
		{
			return _engine.IsLoopingSfxActive();
		}

		/// <summary>
		/// True only when the game-menu music gate is open and an SFX loop is active.
		/// </summary>
		public bool IsGameMenuMusicLoopActive()
		{
			return GameMenuMusicGate.IsOpen && IsLoopingSfxActive();
		}

		private bool StartSfxLoopAtLoopStart(string key, int gameMenuPlaybackEpoch)
		{
			if (!IsEnabled)
			{
				return false;
			}

			// Guard: the epoch may have been invalidated since the caller checked it.
			if (GameMenuMusicController.ShouldRejectPlayback(gameMenuPlaybackEpoch))
			{
				return false;
			}

			if (TryGetLoopRegionWithCrossfade(key, out var loopStart, out var loopEnd, out var cf) && loopEnd > loopStart)
			{
				if (!TryResolvePath(key, out var loopPath) || !AudioPlaybackPaths.IsAvailable(loopPath))
				{
					EnsureExistsOrThrow(key, loopPath);
					return false;
				}
				_engine.StartLoopingSfxAtLoopStart(
					loopPath,
					loopStart,
					loopEnd,
					loopGain: 1f,
					crossfadeMs: cf,
					fadeInMs: 0,
					equalPower: true,
					gameMenuPlaybackEpoch: gameMenuPlaybackEpoch);
				return IsLoopingSfxActive();
			}

			var duration = GetDuration(key);
			if (duration <= TimeSpan.Zero)
			{
				duration = TimeSpan.FromSeconds(5);
			}

			var startWalk = TimeSpan.FromSeconds(3);
			var endWalk = duration;
			if (endWalk <= startWalk + TimeSpan.FromSeconds(1))
			{
				startWalk = TimeSpan.Zero;
			}

			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				EnsureExistsOrThrow(key, p);
				return false;
			}
			_engine.StartLoopingSfxAtLoopStart(p, startWalk, endWalk, 1f, null, 0, true, gameMenuPlaybackEpoch: gameMenuPlaybackEpoch);
			return IsLoopingSfxActive();
		}

		/// <summary>
		/// Pre-resolve and cache the click SFX so the first click is instant. Does not play.
		/// </summary>
		public async Task WarmupClickAsync()
		{
			if (!IsEnabled)
			{
				return;
			}
			try
			{
				if (!TryResolvePath("sfx.misc.click", out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{
					try { Utils.Log.AudioError("WarmupClick: file missing at {0}", p ?? "(null)"); } catch { }
					return;
				}
				await _engine.EnsurePreloadedAsync(p).ConfigureAwait(false);
				try { Utils.Log.AudioInfo("WarmupClick: cached {0}", p); } catch { }
			}
			catch (Exception ex)
			{
				try { Utils.Log.AudioError("WarmupClick failed", ex); } catch { }
			}
		}

		/// <summary>
		/// Plays the click SFX with minimal latency. If the clip is already cached it plays
		/// synchronously; otherwise it falls back to the async path.
		/// </summary>
		public void PlayClick()
		{
			if (!IsEnabled)
			{
				return;
			}
			try
			{
				if (!TryResolvePath("sfx.misc.click", out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{
					return;
				}
				if (_engine.IsPathCached(p))
				{
					_engine.PlayUiClick(p);
					EnsurePlaybackActive();
					return;
				}
				// Cache miss: dispatch async so we don't block the UI thread on disk I/O.
				_ = PlayClickAsync();
			}
			catch (Exception ex)
			{
				try { Utils.Log.AudioError("PlayClick failed", ex); } catch { }
			}
		}

		/// <summary>
		/// Plays the click SFX via the mixer after preloading it.
		/// Kept as the async fallback for PlayClick when the clip is not yet cached.
		/// </summary>
		public async Task PlayClickAsync()
		{
			if (!IsEnabled)
			{
				return;
			}
			try
			{
				if (!TryResolvePath("sfx.misc.click", out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{
					try { Utils.Log.AudioError("PlayClick: sfx.misc.click not found at {0}", p ?? "(null)"); } catch { }
					return;
				}
				await _engine.EnsurePreloadedAsync(p).ConfigureAwait(false);
				_engine.PlayUiClick(p);
				EnsurePlaybackActive();
				try { Utils.Log.AudioInfo("PlayClick mixer: {0}", p); } catch { }
			}
			catch (Exception ex)
			{
				try { Utils.Log.AudioError("PlayClick failed", ex); } catch { }
			}
		}

		/// <summary>
		/// Erwärmt die häufig benötigten Audio-Ressourcen beim Start, sodass
		/// nachfolgende Plays sofort ohne Verzögerung starten.
		/// </summary>
		public async Task WarmupStartupSoundsAsync()
		{
			if (!IsEnabled)
			{
				return;
			}
			foreach (var key in StartupWarmupKeys)
			{
				try
				{
					if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
					{
						continue;
					}
					await _engine.EnsurePreloadedAsync(p).ConfigureAwait(false);
					QueueDurationProbe(key, p);
				}
				catch { }
			}
		}

		/// <summary>
		/// Minimaler Warmup: lädt nur die Host-Intro- und Applaus-Dateien vor.
		/// </summary>
		public async Task WarmupHostIntroSoundsAsync()
		{
			if (!IsEnabled)
			{
				return;
			}
			foreach (var key in HostIntroWarmupKeys)
			{
				try
				{
					if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
					{
						continue;
					}
					await _engine.EnsurePreloadedAsync(p).ConfigureAwait(false);
				}
				catch { }
			}
		}

		/// <summary>
		/// Stoppt die direkte Audio-Ausgabe.
		/// </summary>
		public void StopDirectOutput()
		{
			try { _direct.Stop(); } catch { }
		}

		/// <summary>Spielt einen WAV-Buffer als Ansage über den Mixer.</summary>
		public void PlayAnnouncementWav(byte[] bytes)
		{
			if (!IsEnabled)
			{
				return;
			}
			try
			{
				_engine.PlayAnnouncementWav(bytes);
				EnsurePlaybackActive();
			}
			catch (Exception ex)
			{
				try { Utils.Log.AudioError("PlayAnnouncementWav failed", ex); } catch { }
			}
		}

		/// <summary>Stoppt die Ansage-Spur.</summary>
		public void StopAnnouncement()
		{
			_engine.StopAnnouncement();
		}

		/// <summary>
		/// Pre-cache all audio files referenced by the current soundset.
		/// </summary>
		public async Task WarmupCacheAsync(int maxParallel = 4)
		{
			if (!IsEnabled)
			{
				return;
			}
			var refs = _soundsets.GetCachedAudioRefs();
			if (refs.Count == 0)
			{
				return;
			}
			using var sem = new SemaphoreSlim(maxParallel, maxParallel);
			var tasks = refs.Select(async path =>
			{
				await sem.WaitAsync().ConfigureAwait(false);
				try
				{
					await _engine.EnsurePreloadedAsync(path).ConfigureAwait(false);
				}
				finally { sem.Release(); }
			});
			await Task.WhenAll(tasks).ConfigureAwait(false);
		}

		public Task PlayFromAsync(string key, int skipToMs)
		{
			if (!IsEnabled)
			{
				return Task.CompletedTask;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				return Task.CompletedTask;
			}
			_engine.PlaySfxFrom(p, stopAfter: null, startOffset: TimeSpan.FromMilliseconds(skipToMs));
			EnsurePlaybackActive();
			return Task.CompletedTask;
		}

		/// <summary>Einmalige SFX mit Lautstärke-Fade-In.</summary>
		public async Task PlayOneShotSoftAsync(string key, TimeSpan fadeIn, float targetVolume = 1f,
			bool equalPower = true, Action? onCompleted = null)
		{
			if (!IsEnabled) { return; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{ EnsureExistsOrThrow(key, p); return; }
			await _engine.EnsurePreloadedAsync(p).ConfigureAwait(false);
			await _engine.PlayOneShotSoftAsync(p, fadeIn, targetVolume, equalPower, onCompleted).ConfigureAwait(false);
			EnsurePlaybackActive();
		}

		/// <summary>
		/// Startet eine Musik-Datei als kontinuierliche Schleife.
		/// Falls ein LoopMap-Eintrag existiert, wird nur der Loop-Bereich verwendet.
		/// </summary>
		public void StartMusicLoop(string key)
		{
			StartMusicLoop(key, segmentTransitionHandoff: false);
		}

		/// <summary>
		/// Startet eine Musik-Schleife direkt am Loop-Punkt.
		/// </summary>
		public void StartMusicLoopAtLoopPoint(string key)
		{
			StartMusicLoopInternal(key, segmentTransitionHandoff: false, startAtLoopPoint: true);
		}

		/// <summary>
		/// Lädt die Datei eines Musik-Keys vor und misst ihren hörbaren Bereich.
		/// </summary>
		public async Task WarmupMusicLoopKeyAsync(string key)
		{
			if (!IsEnabled) { return; }
			if (!TryResolvePath(key, out var path) || !AudioPlaybackPaths.IsAvailable(path)) { return; }
			try
			{
				await _engine.EnsurePreloadedAsync(path).ConfigureAwait(false);
				await Task.Run(() => ProbeAndCacheAudibleRegion(path)).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				try { Utils.Log.AudioWarn("WarmupMusicLoopKeyAsync failed for {0}: {1}", key, ex.Message); } catch { }
			}
		}

		public Task StartMusicLoopAsync(string key)
		{
			return StartMusicLoopAsync(key, segmentTransitionHandoff: false);
		}

		public async Task StartMusicLoopAsync(string key, bool segmentTransitionHandoff)
		{
			await WarmupMusicLoopKeyAsync(key).ConfigureAwait(false);
			await AudioThreadGate.InvokeAsync(() =>
			{
				StartMusicLoop(key, segmentTransitionHandoff);
				return System.Threading.Tasks.Task.CompletedTask;
			})
			.ConfigureAwait(false);
		}

		public void StartMusicLoop(string key, bool segmentTransitionHandoff)
		{
			StartMusicLoopInternal(key, segmentTransitionHandoff, startAtLoopPoint: false);
		}

		private void StartMusicLoopInternal(string key, bool segmentTransitionHandoff, bool startAtLoopPoint)
		{
			if (!IsEnabled)
			{
				return;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				EnsureExistsOrThrow(key, p);
				return;
			}
			// Blocked startup paths are not started here.
			if (GameMenuMusicController.IsStartupPathBlocked(p))
			{
				return;
			}
			// Segment handoffs use a short fixed fade-in.
			int? segmentFadeInMs = segmentTransitionHandoff ? AudioTransitionConfig.SegmentTransitionMusicFadeInMs : null;
			// Default: use the main (non-tail) loop region when present.
			if (_soundsets.TryGetLoopRegionMs(key, out var loopStart, out var loopEnd, out var cf))
			{
				var startT = TimeSpan.FromMilliseconds(loopStart);
				var endT = TimeSpan.FromMilliseconds(loopEnd);
				// Manually defined loop points (with crossfade) are used as they are;
				// otherwise the region is adjusted to the audible part.
				bool hasManualPoint = cf.HasValue;
				if (!hasManualPoint)
				{
					AdjustLoopRegionForSilence(p, ref startT, ref endT);
				}
				if (startAtLoopPoint)
					_engine.StartMusicLoopAtLoopPoint(p, startT, endT, cf, segmentTransitionHandoff, segmentFadeInMs, hasManualPoint);
				else
					_engine.StartMusicLoop(p, startT, endT, cf, segmentTransitionHandoff, segmentFadeInMs, hasManualPoint);
				return;
			}
			if (_soundsets.TryGetLoop(key, out loopStart, out loopEnd))
			{
				// Fallback: single-region loop.
				var startT = TimeSpan.FromMilliseconds(loopStart);
				var endT = TimeSpan.FromMilliseconds(loopEnd);
				AdjustLoopRegionForSilence(p, ref startT, ref endT);
				if (startAtLoopPoint)
					_engine.StartMusicLoopAtLoopPoint(p, startT, endT, ignoreMusicDuck: segmentTransitionHandoff, fadeInMsOverride: segmentFadeInMs);
				else
					_engine.StartMusicLoop(p, startT, endT, ignoreMusicDuck: segmentTransitionHandoff, fadeInMsOverride: segmentFadeInMs);
				return;
			}
			// Final fallback: use tail-trimmed audible region.
			var region = GetAudibleRegionCached(p);
			TimeSpan loopStartT = region?.Start ?? TimeSpan.Zero;
			TimeSpan loopEndT = region?.End ?? GetDuration(key);
			if (loopEndT <= loopStartT + TimeSpan.FromMilliseconds(500))
			{
				loopStartT = TimeSpan.Zero;
				loopEndT = GetDuration(key);
			}
			if (loopEndT <= TimeSpan.FromMilliseconds(500))
			{
				loopEndT = TimeSpan.FromSeconds(1);
			}
			if (startAtLoopPoint)
				_engine.StartMusicLoopAtLoopPoint(p, loopStartT, loopEndT, 500, segmentTransitionHandoff, segmentFadeInMs, false);
			else
				_engine.StartMusicLoop(p, loopStartT, loopEndT, 500, segmentTransitionHandoff, segmentFadeInMs, false);
		}

		/// <summary>
		/// Startet eine SFX-Datei als kontinuierliche Schleife.
		/// </summary>
		public void StartSfxLoop(string key)
		{
			if (!IsEnabled)
			{
				return;
			}

			// Primary path: use LoopMap regions.
			if (TryGetLoopRegionWithCrossfade(key, out var loopStart, out var loopEnd, out var cf)
			    && loopEnd > loopStart)
			{
				if (!TryResolvePath(key, out var loopPath) || !AudioPlaybackPaths.IsAvailable(loopPath))
				{
					EnsureExistsOrThrow(key, loopPath);
					return;
				}
				// Blocked startup paths are not started here.
				if (GameMenuMusicController.IsStartupPathBlocked(loopPath))
				{
					return;
				}
				_engine.StartLoopingSfx(loopPath, loopStart, loopEnd, loopGain: 1f, crossfadeMs: cf, fadeInMs: 0, equalPower: true);
				return;
			}

			// Fallback: treat the clip as a long SFX loop.
			// Use the known duration, or 5s default.
			var duration = GetDuration(key);
			if (duration <= TimeSpan.Zero)
			{
				duration = TimeSpan.FromSeconds(5);
			}

			var startWalk = TimeSpan.FromSeconds(3);
			var endWalk = duration;
			if (endWalk <= startWalk + TimeSpan.FromSeconds(1))
			{
				startWalk = TimeSpan.Zero;
			}

			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				EnsureExistsOrThrow(key, p);
				return;
			}
			if (GameMenuMusicController.IsStartupPathBlocked(p))
			{
				return;
			}
			_engine.StartLoopingSfx(p, startWalk, endWalk);
		}

		/// <summary>
		/// Startet eine SFX-Datei als Schleife auf dem Overlay-Kanal.
		/// </summary>
		public void StartOverlaySfxLoop(string key, int fadeInMs = 0)
		{
			if (!IsEnabled) { return; }
			bool segmentTransitionLoop = IsSegmentTransitionKey(key);

			if (TryGetLoopRegionWithCrossfade(key, out var loopStart, out var loopEnd, out var cf) && loopEnd > loopStart)
			{
				if (segmentTransitionLoop)
					AdjustSegmentTransitionLoopRegion(key, ref loopStart, ref loopEnd);
				if (!TryResolvePath(key, out var loopPath) || !AudioPlaybackPaths.IsAvailable(loopPath))
					{ EnsureExistsOrThrow(key, loopPath); return; }
				bool hasManualPoint = cf.HasValue;
				_engine.StartOverlayLoopingSfx(loopPath, loopStart, loopEnd, loopGain: 1f, crossfadeMs: cf, fadeInMs: Math.Max(0, fadeInMs), equalPower: true, trustManifestLoopPoints: hasManualPoint);
				return;
			}

			var duration = GetDuration(key);
			if (duration <= TimeSpan.Zero) { duration = TimeSpan.FromSeconds(5); }
			// Segment transitions loop from 6 s to 1.5 s before the end, other clips from 3 s to the end;
			// if that leaves too little, the whole clip is looped.
			var startWalk = segmentTransitionLoop ? TimeSpan.FromSeconds(6) : TimeSpan.FromSeconds(3);
			var endWalk = segmentTransitionLoop
				? (duration - TimeSpan.FromMilliseconds(1500))
				: duration;
			if (endWalk <= startWalk + TimeSpan.FromSeconds(1)) { startWalk = TimeSpan.Zero; endWalk = duration; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{ EnsureExistsOrThrow(key, p); return; }
			_engine.StartOverlayLoopingSfx(p, startWalk, endWalk, loopGain: 1f, crossfadeMs: null, fadeInMs: Math.Max(0, fadeInMs), equalPower: true);
		}

		private static bool IsSegmentTransitionKey(string key)
		{
			return key.StartsWith("sfx.segment.transition.", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Lässt die Loop-Region eines Segment-Übergangs 1500 ms vor dem Dateiende enden,
		/// sofern danach noch mindestens eine Sekunde Loop bleibt.
		/// </summary>
		private void AdjustSegmentTransitionLoopRegion(string key, ref TimeSpan loopStart, ref TimeSpan loopEnd)
		{
			var duration = GetDuration(key);
			if (duration <= TimeSpan.Zero) { return; }
			const double trimMs = 1500;
			var newEnd = duration - TimeSpan.FromMilliseconds(trimMs);
			if (newEnd <= loopStart + TimeSpan.FromSeconds(1)) { return; }
			loopEnd = newEnd;
		}

		/// <summary>
		/// Startet eine beliebige Datei als Overlay-Loop ohne Key.
		/// </summary>
		public void StartOverlayLoopingSfxFile(string absolutePath, float gain, int fadeInMs = 0)
		{
			if (!IsEnabled || !AudioPlaybackPaths.IsAvailable(absolutePath)) { return; }
			var duration = GetFileDuration(absolutePath);
			if (duration <= TimeSpan.Zero) { duration = TimeSpan.FromSeconds(30); }
			// Full clip loop.
			_engine.Preload(absolutePath);
			_engine.StartOverlayLoopingSfx(absolutePath, TimeSpan.Zero, duration, loopGain: gain,
				crossfadeMs: null, fadeInMs: fadeInMs, equalPower: true);
		}

		/// <summary>
		/// Startet eine LoopingSfx-SFX-Datei mit expliziten Loop-Grenzen.
		/// </summary>
		public void StartLoopingSfx(string key, TimeSpan loopStart, TimeSpan loopEnd)
		{
			StartLoopingSfx(key, loopStart, loopEnd, loopGain: 0.02f);
		}

		public void StartLoopingSfx(string key, TimeSpan loopStart, TimeSpan loopEnd, float loopGain)
		{
			StartLoopingSfx(key, loopStart, loopEnd, loopGain, crossfadeMs: null, fadeInMs: 0, equalPower: true);
		}

		public void StartLoopingSfx(string key, TimeSpan loopStart, TimeSpan loopEnd, float loopGain,
			int? crossfadeMs, int fadeInMs, bool equalPower)
		{
			if (!IsEnabled)
			{
				return;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				EnsureExistsOrThrow(key, p);
				return;
			}
			_engine.StartLoopingSfx(p, loopStart, loopEnd, loopGain, crossfadeMs, fadeInMs, equalPower);
		}

		/// <summary>
		/// Startet einen Loop mit expliziten Grenzen auf dem Overlay-Kanal.
		/// </summary>
		public void StartOverlayLoopingSfx(string key, TimeSpan loopStart, TimeSpan loopEnd, float loopGain = 1f)
		{
			if (!IsEnabled) { return; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{ EnsureExistsOrThrow(key, p); return; }
			PreloadSfx(key);
			_engine.StartOverlayLoopingSfx(p, loopStart, loopEnd, loopGain: loopGain,
				crossfadeMs: null, fadeInMs: 0, equalPower: true);
		}

		/// <summary>
		/// Startet die Schleife vor dem Auftritt des Moderators; die Grenzen werden an den hörbaren Bereich angepasst.
		/// </summary>
		public void StartHostPreEntranceLoop(string key, TimeSpan loopStart, TimeSpan loopEnd,
			float loopGain, int? crossfadeMs, int fadeInMs, bool equalPower = true,
			bool preserveIntroOneShot = false)
		{
			if (!IsEnabled)
			{
				return;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				EnsureExistsOrThrow(key, p);
				return;
			}
			AdjustLoopRegionForSilence(p, ref loopStart, ref loopEnd);
			_engine.StartHostPreEntranceLoop(p, loopStart, loopEnd, loopGain, crossfadeMs, fadeInMs, equalPower, preserveIntroOneShot);
		}

		/// <summary>
		/// Crossfade auf einen LoopingSfx-Loop: der vorherige Kanal fadet aus, der neue ein.
		/// </summary>
		public Task CrossfadeToLoopingSfxAsync(string key, TimeSpan loopStart, TimeSpan loopEnd, TimeSpan crossfade,
			float targetVolume = 1f, bool equalPower = true, int? internalLoopCrossfadeMs = null)
		{
			if (!IsEnabled)
			{
				return Task.CompletedTask;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				EnsureExistsOrThrow(key, p);
				return Task.CompletedTask;
			}
			return _engine.CrossfadeToLoopingSfxAsync(p, loopStart, loopEnd, crossfade, targetVolume, equalPower, internalLoopCrossfadeMs);
		}

		/// <summary>
		/// Blendet die laufende Musik in eine SFX-Schleife über.
		/// </summary>
		public Task CrossfadeMusicToSfxLoopAsync(string key, TimeSpan crossfade)
		{
			if (!IsEnabled) { return Task.CompletedTask; }
			PreloadSfx(key);
			// Primary path: use LoopMap regions.
			if (TryGetLoopRegionWithCrossfade(key, out var loopStart, out var loopEnd, out var cf)
			    && loopEnd > loopStart)
			{
				if (!TryResolvePath(key, out var loopPath) || !AudioPlaybackPaths.IsAvailable(loopPath))
					{ EnsureExistsOrThrow(key, loopPath); return Task.CompletedTask; }
				return _engine.CrossfadeMusicToLoopingSfxAsync(loopPath, loopStart, loopEnd, crossfade, targetVolume: 1f,
					equalPower: true, internalLoopCrossfadeMs: cf);
			}

			var duration = GetDuration(key);
			if (duration <= TimeSpan.Zero) { duration = TimeSpan.FromSeconds(5); }
			TimeSpan startWalk;
			TimeSpan endWalk;
			int? innerCf = null;
			if (key.StartsWith("sfx.question.login.level_", StringComparison.OrdinalIgnoreCase))
			{
				// Level login clips loop from 16 s up to at most 58 s.
				startWalk = TimeSpan.FromMilliseconds(16000);
				endWalk = duration > TimeSpan.FromMilliseconds(58000)
					? TimeSpan.FromMilliseconds(58000)
					: duration - TimeSpan.FromMilliseconds(500);
				innerCf = 1200;
			}
			else
			{
				startWalk = TimeSpan.FromSeconds(3);
				endWalk = duration;
			}
			if (endWalk <= startWalk + TimeSpan.FromSeconds(1)) { startWalk = TimeSpan.Zero; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{ EnsureExistsOrThrow(key, p); return Task.CompletedTask; }
			return _engine.CrossfadeMusicToLoopingSfxAsync(p, startWalk, endWalk, crossfade, targetVolume: 1f, equalPower: true, internalLoopCrossfadeMs: innerCf);
		}

		/// <summary>
		/// Crossfades the current SFX loop into a one-shot of the given key.
		/// </summary>
		public Task CrossfadeLoopingSfxToRevealSfxAsync(string key, TimeSpan crossfade)
		{
			if (!IsEnabled) { return Task.CompletedTask; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{ EnsureExistsOrThrow(key, p); return Task.CompletedTask; }
			PreloadSfx(key);
			return _engine.CrossfadeLoopingSfxToOneShotAsync(p, crossfade: crossfade, targetVolume: 1f, equalPower: true);
		}

		/// <summary>
		/// Prüft, ob ein Musik-Loop aktiv ist.
		/// </summary>
		public bool IsMusicLoopActive()
		{
			return _engine.IsMusicLoopActive();
		}

		/// <summary>
		/// True when the current music-loop slot is paused.
		/// </summary>
		public bool IsMusicPaused()
		{
			return _engine.IsMusicPaused();
		}

		/// <summary>
		/// Unconditionally stops the music loop.
		/// </summary>
		public void StopMusic()
		{
			_engine.StopMusic();
		}

		/// <summary>
		/// Gentle stop: fades the current loop out over <paramref name="fadeOut"/>, then stops it.
		/// Returns the fade-out task so callers can await it.
		/// </summary>
		public Task StopMusicSoftAsync(TimeSpan fadeOut)
		{
			return _engine.StopMusicSoftAsync(fadeOut);
		}

		/// <summary>
		/// Pausiert die Wiedergabe des Music-Slots (Position bleibt erhalten).
		/// </summary>
		public void PauseMusic()
		{
			_engine.PauseMusic();
		}

		/// <summary>
		/// Setzt die Wiedergabe im Music-Slot fort.
		/// </summary>
		public void ResumeMusic()
		{
			_engine.ResumeMusic();
		}

		/// <summary>
		/// Setzt die Wiedergabe im Music-Slot mit Fade-In fort.
		/// </summary>
		public void ResumeMusic(int fadeInMs)
		{
			_engine.ResumeMusic(fadeInMs);
		}

		/// <summary>
		/// Ensures the audio output is running so the next clip plays immediately.
		/// </summary>
		public void EnsurePlaybackActive()
		{
			_engine.EnsurePlaybackActive();
		}

		/// <summary>
		/// Plays an audio file over the mixer and completes once its length (plus a short buffer)
		/// has elapsed or the token is cancelled.
		/// </summary>
		public async Task PlayFileAndWaitAsync(string absolutePath, CancellationToken ct = default)
		{
			if (!IsEnabled || string.IsNullOrWhiteSpace(absolutePath) || !AudioPlaybackPaths.IsAvailable(absolutePath))
			{
				return;
			}
			await _engine.EnsurePreloadedAsync(absolutePath).ConfigureAwait(false);
			if (ct.IsCancellationRequested) { return; }
			var duration = GetFileDuration(absolutePath);
			_engine.PlaySfx(absolutePath);
			EnsurePlaybackActive();
			if (duration <= TimeSpan.Zero)
			{
				return;
			}
			// Wait the clip length plus a small safety buffer.
			try
			{
				await Task.Delay(duration + TimeSpan.FromMilliseconds(220), ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) { }
		}

		/// <summary>
		/// Plays a remote audio URL after caching it locally.
		/// Supports one-shot playback or a loop via <paramref name="loop"/>.
		/// </summary>
		public async Task PlayRemoteUrlAsync(string url, bool loop, bool stopMusic, bool overlay, CancellationToken ct = default)
		{
			if (!IsEnabled || string.IsNullOrWhiteSpace(url))
			{
				return;
			}

			string path;
			try
			{
				path = await Utils.AudioUrlCache.PreloadAsync(url, ct).ConfigureAwait(false);
			}
			catch
			{
				return;
			}

			if (!AudioPlaybackPaths.IsAvailable(path))
			{
				return;
			}

			if (stopMusic)
			{
				try { StopMusic(); } catch { }
			}

			if (loop)
			{
				// Start as a looping SFX with the file duration (or very long as fallback).
				var duration = GetFileDuration(path);
				var endWalk = duration > TimeSpan.Zero ? duration : TimeSpan.FromMinutes(10);
				if (overlay)
				{
					_engine.Preload(path);
					_engine.StartOverlayLoopingSfx(path, TimeSpan.Zero, endWalk, loopGain: 1f, crossfadeMs: null, fadeInMs: 0, equalPower: true);
				}
				else
				{
					_engine.Preload(path);
					_engine.StartLoopingSfx(path, TimeSpan.Zero, endWalk);
				}
			}
			else
			{
				await PlayFileAndWaitAsync(path, ct).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Ermittelt die Dauer einer Audio-Datei anhand ihres Pfades.
		/// </summary>
		public TimeSpan GetFileDuration(string absolutePath)
		{
			if (string.IsNullOrWhiteSpace(absolutePath) || !AudioPlaybackPaths.IsAvailable(absolutePath))
			{
				return TimeSpan.FromSeconds(5);
			}
			try
			{
				// Prefer audible region length (tail stripped).
				var region = GetAudibleRegionCached(absolutePath);
				if (region.HasValue && region.Value.End > TimeSpan.Zero)
				{
					return region.Value.End;
				}
				using var reader = CreateReaderByExtension(absolutePath);
				return reader.TotalTime;
			}
			catch
			{
				return TimeSpan.FromSeconds(5);
			}
		}

		/// <summary>
		/// Startet ein Loop für eine Datei, die nicht direkt über einen Key adressiert wird.
		/// </summary>
		public void StartLoopingSfxFile(string absolutePath, float gain, int fadeInMs = 0)
		{
			if (!IsEnabled || !AudioPlaybackPaths.IsAvailable(absolutePath))
			{
				return;
			}
			var duration = GetFileDuration(absolutePath);
			if (duration <= TimeSpan.Zero)
			{
				duration = TimeSpan.FromSeconds(30);
			}
			_engine.Preload(absolutePath);
			_engine.StartLoopingSfx(absolutePath, TimeSpan.Zero, duration, loopGain: gain,
				crossfadeMs: null, fadeInMs: fadeInMs, equalPower: true);
		}

		/// <summary>
		/// Crossfade auf einen LoopingSfx-Loop anhand einer direkten Datei (nicht Key).
		/// </summary>
		public Task CrossfadeToLoopingSfxFileAsync(string absolutePath, TimeSpan crossfade, float targetVolume)
		{
			if (!IsEnabled || !AudioPlaybackPaths.IsAvailable(absolutePath))
			{
				return Task.CompletedTask;
			}
			var duration = GetFileDuration(absolutePath);
			if (duration <= TimeSpan.Zero)
			{
				duration = TimeSpan.FromSeconds(30);
			}
			_engine.Preload(absolutePath);
			return _engine.CrossfadeToLoopingSfxAsync(absolutePath, TimeSpan.Zero, duration, crossfade,
				targetVolume, equalPower: true);
		}

		/// <summary>
		/// Crossfade von der aktuellen LoopingSfx-SFX auf eine einmalige Wiedergabe.
		/// </summary>
		public Task CrossfadeLoopingSfxToOneShotFileAsync(string absolutePath, TimeSpan crossfade, float targetVolume)
		{
			if (!IsEnabled || !AudioPlaybackPaths.IsAvailable(absolutePath))
			{
				return Task.CompletedTask;
			}
			_engine.Preload(absolutePath);
			return _engine.CrossfadeLoopingSfxToOneShotAsync(absolutePath,
				crossfade: crossfade, targetVolume: targetVolume, equalPower: true);
		}

		/// <summary>
		/// Stoppt LoopingSfx ohne Fade.
		/// </summary>
		public void StopLoopingSfx()
		{
			_engine.StopLoopingSfx();
		}

		/// <summary>Stoppt den Overlay-LoopingSfx-Kanal.</summary>
		public void StopOverlayLoopingSfx()
		{
			_engine.StopOverlayLoopingSfx();
		}

		/// <summary>Stoppt LoopingSfx weich mit Fade-Out.</summary>
		public Task StopLoopingSfxSoftAsync(TimeSpan fadeOut)
		{
			return _engine.StopLoopingSfxSoftAsync(fadeOut);
		}

		/// <summary>Stoppt den Overlay-LoopingSfx-Kanal weich mit Fade-Out.</summary>
		public Task StopOverlayLoopingSfxSoftAsync(TimeSpan fadeOut)
		{
			return _engine.StopOverlayLoopingSfxSoftAsync(fadeOut);
		}

		/// <summary>Passt die Zielstärke von LoopingSfx an, z. B. für Ducking.</summary>
		public void SetLoopingSfxTargetVolume(float targetVolume, int fadeMs = 120, bool equalPower = true)
		{
			_engine.SetLoopingSfxTargetVolume(targetVolume, fadeMs, equalPower);
		}

		/// <summary>Passt die Zielstärke des Overlay-SFX-Loops an.</summary>
		public void SetOverlayLoopingSfxTargetVolume(float targetVolume, int fadeMs = 120, bool equalPower = true)
		{
			_engine.SetOverlayLoopingSfxTargetVolume(targetVolume, fadeMs, equalPower);
		}

		/// <summary>
		/// Schlüsselbasiert: Ambiente-Einmal-SFX (Applaus u.a.) mit Fade-In.
		/// </summary>
		public Task PlayAmbientOneShotAsync(string key, TimeSpan fadeIn, float targetVolume = 1f, bool equalPower = true)
		{
			if (!IsEnabled)
			{
				return Task.CompletedTask;
			}
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				{ EnsureExistsOrThrow(key, p); return Task.CompletedTask; }
			return _engine.PlayAmbientOneShotAsync(p, fadeIn, targetVolume, equalPower);
		}

		/// <summary>
		/// Spielt mehrere Ambiente-SFX gemeinsam ab, z. B. verschiedene Applaus-Dateien übereinander.
		/// </summary>
		public Task PlayAmbientApplauseBundleAsync(IReadOnlyList<string> keys,
			TimeSpan fadeIn, float targetVolume = 1f, bool equalPower = true)
		{
			if (!IsEnabled || keys == null || keys.Count == 0) { return Task.CompletedTask; }
			var resolved = new List<string>(keys.Count);
			foreach (var key in keys)
			{
				if (string.IsNullOrWhiteSpace(key)) { continue; }
				if (!TryResolvePath(key.Trim(), out var p) || !AudioPlaybackPaths.IsAvailable(p))
					{ EnsureExistsOrThrow(key, p); continue; }
				resolved.Add(p);
			}
			if (resolved.Count == 0) { return Task.CompletedTask; }
			return _engine.PlayAmbientOneShotsBundleAsync(resolved, fadeIn, targetVolume, equalPower);
		}

		/// <summary>
		/// Plays applause layers, each with its own <see cref="ApplauseLayerModel.Volume"/>
		/// and <see cref="ApplauseLayerModel.DelayMs"/>. A volume of zero or less counts as full volume.
		/// </summary>
		public Task PlayAmbientApplauseLayersAsync(
			IReadOnlyList<ApplauseLayerModel> layers, TimeSpan fadeIn, bool equalPower = true)
		{
			if (!IsEnabled || layers == null || layers.Count == 0) { return Task.CompletedTask; }
			var pairs = new List<(string Path, float Volume, int DelayMs)>(layers.Count);
			foreach (var layer in layers)
			{
				if (layer == null || string.IsNullOrWhiteSpace(layer.Key)) { continue; }
				var trimmed = layer.Key.Trim();
				if (!TryResolvePath(trimmed, out var p) || !AudioPlaybackPaths.IsAvailable(p))
					{ EnsureExistsOrThrow(trimmed, p); continue; }
				pairs.Add((p, layer.Volume > 0f ? layer.Volume : 1f, Math.Max(0, layer.DelayMs)));
			}
			if (pairs.Count == 0) { return Task.CompletedTask; }
			return _engine.PlayAmbientApplauseLayersAsync(pairs, fadeIn, equalPower);
		}

		/// <summary>
		/// Stoppt die Ambiente-Einmal-SFX mit Fade-Out.
		/// </summary>
		public void StopAmbientOneShot(int fadeOutMs = 500)
		{
			_engine.StopAmbientOneShot(fadeOutMs);
		}

		public bool IsAmbientOneShotActive()
		{
			return _engine.IsAmbientOneShotActive();
		}

		public void SetAmbientOneShotVolume(float targetVolume, int fadeMs = 300, bool equalPower = true)
		{
			_engine.SetAmbientOneShotTargetVolume(targetVolume, fadeMs, equalPower);
		}

		public void SetAllOneShotVolumes(float targetVolume, int fadeMs = 300, bool equalPower = true)
		{
			_engine.SetAllOneShotVolumes(targetVolume, fadeMs, equalPower);
		}

		/// <summary>
		/// Stoppt alle Einmal-SFX. Optional wird die Ausgabe geleert, wenn keine Musik läuft.
		/// </summary>
		public void StopAllOneShotSfx(bool flushOutputIfNoMusic)
		{
			_engine.StopAllOneShotSfx(flushOutputIfNoMusic);
		}

		/// <summary>
		/// Fades all one-shot SFX out over <paramref name="fadeOut"/> before stopping them.
		/// </summary>
		public Task StopAllOneShotSfxSoftAsync(TimeSpan fadeOut, bool flushOutputIfNoMusic = false)
		{
			return _engine.StopAllOneShotSfxSoftAsync(fadeOut, flushOutputIfNoMusic);
		}

		/// <summary>Startet ein abbrechbares One-Shot-SFX.</summary>
		public void StartStoppableOneShotSfx(string key)
		{
			if (!IsEnabled) { return; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				 { EnsureExistsOrThrow(key, p); return; }
			_engine.StartStoppableOneShotSfx(p);
			EnsurePlaybackActive();
		}

		/// <summary>Stoppt das abbrechbare One-Shot-SFX mit Fade-Out.</summary>
		public void StopStoppableOneShotSfx(int fadeOutMs = 150, bool flushOutputIfNoMusic = false)
		{
			_engine.StopStoppableOneShotSfx(fadeOutMs, flushOutputIfNoMusic);
		}

		/// <summary>
		/// Startet ein abbrechbares One-Shot-SFX mit Fade-In.
		/// </summary>
		public async Task StartStoppableOneShotSfxSoftAsync(string key, TimeSpan fadeIn, float targetVolume = 1f, bool equalPower = true)
		{
			if (!IsEnabled) { return; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				 { EnsureExistsOrThrow(key, p); return; }
			await _engine.StartStoppableOneShotSfxSoftAsync(p, fadeIn, targetVolume, equalPower).ConfigureAwait(true);
			EnsurePlaybackActive();
		}

		/// <summary>
		/// Blendet das abbrechbare One-Shot-SFX auf die Datei des angegebenen Keys über.
		/// </summary>
		public Task CrossfadeStoppableOneShotSfxAsync(string key, TimeSpan crossfade, bool equalPower = true)
		{
			if (!IsEnabled) { return Task.CompletedTask; }
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
				 { EnsureExistsOrThrow(key, p); return Task.CompletedTask; }
			return _engine.CrossfadeStoppableOneShotSfxAsync(p, crossfade, equalPower);
		}

		/// <summary>
		/// Liefert einen Loop-Bereich, falls fuer den Key definiert.
		/// </summary>
		public bool TryGetLoopRegion(string key, out TimeSpan loopStart, out TimeSpan loopEnd)
		{
			loopStart = default;
			loopEnd = default;
			try
			{
				// Prefer the loop region, fall back to the simple loop entry.
				if (_soundsets.TryGetLoopRegionMs(key, out var ls, out var le, out _) && le > ls)
				{
					loopStart = TimeSpan.FromMilliseconds(ls);
					loopEnd = TimeSpan.FromMilliseconds(le);
					return true;
				}

				if (_soundsets.TryGetLoop(key, out ls, out le) && le > ls)
				{
					loopStart = TimeSpan.FromMilliseconds(ls);
					loopEnd = TimeSpan.FromMilliseconds(le);
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Wie <see cref="TryGetLoopRegion"/>, liefert zusätzlich die optionale Crossfade-Dauer.
		/// </summary>
		public bool TryGetLoopRegionWithCrossfade(string key, out TimeSpan loopStart, out TimeSpan loopEnd, out int? crossfadeMs)
		{
			loopStart = default;
			loopEnd = default;
			crossfadeMs = null;
			try
			{
				if (_soundsets.TryGetLoopRegionMs(key, out var ls, out var le, out var cf) && le > ls)
				{
					loopStart = TimeSpan.FromMilliseconds(ls);
					loopEnd = TimeSpan.FromMilliseconds(le);
					crossfadeMs = cf;
					return true;
				}
				if (_soundsets.TryGetLoop(key, out ls, out le) && le > ls)
				{
					loopStart = TimeSpan.FromMilliseconds(ls);
					loopEnd = TimeSpan.FromMilliseconds(le);
					crossfadeMs = null;
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Resolves clip duration from cache or manual overrides only.
		/// Does not probe disk or queue work.
		/// </summary>
		public bool TryGetReliableDuration(string key, out TimeSpan duration)
		{
			if (_durationByKey.TryGetValue(key, out duration) && duration > TimeSpan.Zero)
			{
				return true;
			}
			duration = default;
			if (!TryResolvePath(key, out var p) || !AudioPlaybackPaths.IsAvailable(p))
			{
				return false;
			}
			try
			{
				// Only an explicit manifest stopAfterMs counts as reliable.
				if (_soundsets.TryGetStopAfterMs(key, out var stopMs) && stopMs > 0)
				{
					duration = TimeSpan.FromMilliseconds(stopMs);
					_durationByKey[key] = duration;
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Async resolve: queues a background probe if needed, then waits until a usable duration lands in cache.
		/// Falls back to the caller-supplied fallback if nothing can be measured.
		/// </summary>
		public async Task<TimeSpan> ResolveDurationAsync(string key, TimeSpan fallback)
		{
			if (TryGetReliableDuration(key, out var cached) && cached > TimeSpan.FromMilliseconds(100))
			{
				return cached;
			}
			if (!TryResolvePath(key, out var path) || !AudioPlaybackPaths.IsAvailable(path))
			{
				return fallback;
			}
			QueueDurationProbe(key, path);
			for (var i = 0; i < 120; i++)
			{
				if (TryGetReliableDuration(key, out var d) && d > TimeSpan.FromMilliseconds(100))
				{
					return d;
				}
				await Task.Delay(50).ConfigureAwait(false);
			}
			// Last-resort probe; if this throws we use fallback.
			await AudioAnalysisGate.WaitAsync().ConfigureAwait(false);
			try
			{
				var scanned = ProbeDurationBlocking(key, path);
				if (scanned > TimeSpan.FromMilliseconds(100) && scanned != DurationProbePlaceholder)
				{
					_durationByKey[key] = scanned;
					return scanned;
				}
			}
			catch { }
			finally
			{
				try { AudioAnalysisGate.Release(); } catch { }
			}
			return fallback;
		}

		/// <summary>Best-effort duration with no blocking probe; returns a placeholder while warming.</summary>
		public TimeSpan GetDuration(string key)
		{
			if (TryGetReliableDuration(key, out var duration))
			{
				return duration;
			}
			if (!TryResolvePath(key, out var path) || !AudioPlaybackPaths.IsAvailable(path))
			{
				return DurationProbePlaceholder;
			}
			QueueDurationProbe(key, path);
			return DurationProbePlaceholder;
		}

		private void QueueDurationProbe(string key, string path)
		{
			if (!_durationProbePending.TryAdd(key, 0))
			{
				return;
			}
			_ = Task.Run(async () =>
			{
				await AudioAnalysisGate.WaitAsync().ConfigureAwait(false);
				try
				{
					var value = ProbeDurationBlocking(key, path);
					if (value > TimeSpan.Zero && value != DurationProbePlaceholder)
					{
						_durationByKey[key] = value;
					}
				}
				catch { }
				finally
				{
					try { AudioAnalysisGate.Release(); } catch { }
					_durationProbePending.TryRemove(key, out _);
				}
			});
		}

		private TimeSpan ProbeDurationBlocking(string key, string path)
		{
			try
			{
				var region = ProbeAndCacheAudibleRegion(path);
				if (region.HasValue && region.Value.End > TimeSpan.Zero)
				{
					return region.Value.End;
				}
				using var reader = CreateReaderByExtension(path);
				return reader.TotalTime;
			}
			catch
			{
				return TimeSpan.FromSeconds(5);
			}
		}

		private void AdjustLoopRegionForSilence(string path, ref TimeSpan loopStart, ref TimeSpan loopEnd)
		{
			try
			{
				var region = GetAudibleRegionCached(path);
				if (region is null)
				{
					return;
				}
				(TimeSpan Start, TimeSpan End) = region.Value;
				if (End > TimeSpan.Zero)
				{
					// If the loop end lies beyond the audible end, close the loop at the audible end.
					var shiftThreshold = TimeSpan.FromMilliseconds(AudioTransitionConfig.MusicLoopEndAdjustToleranceMs);
					if (loopEnd > End + shiftThreshold && End > loopStart + TimeSpan.FromMilliseconds(100))
					{
						loopEnd = End;
					}
				}
				if (Start > TimeSpan.Zero)
				{
					// If the audible start lies clearly after the loop start, move the loop start there.
					var leadingThreshold = TimeSpan.FromMilliseconds(AudioTransitionConfig.MusicLoopStartAdjustToleranceMs);
					if (Start > loopStart + leadingThreshold && Start < loopEnd - TimeSpan.FromMilliseconds(250))
					{
						loopStart = Start;
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Shared cache accessor: returns null when unknown without blocking on decode
		/// and queues a background analysis instead.
		/// </summary>
		private (TimeSpan Start, TimeSpan End)? GetAudibleRegionCached(string path)
		{
			if (_audibleRegionCache.TryGetValue(path, out var cached))
			{
				return cached;
			}
			QueueAudibleRegionProbe(path);
			return null;
		}

		private void QueueAudibleRegionProbe(string path)
		{
			if (!_audibleRegionProbePending.TryAdd(path, 0))
			{
				return;
			}
			_ = Task.Run(async () =>
			{
				await AudioAnalysisGate.WaitAsync().ConfigureAwait(false);
				try
				{
					ProbeAndCacheAudibleRegion(path);
				}
				catch { }
				finally
				{
					try { AudioAnalysisGate.Release(); } catch { }
					_audibleRegionProbePending.TryRemove(path, out _);
				}
			});
		}

		/// <summary>Synchronous level scan for background workers; also used by duration probes.</summary>
		private (TimeSpan Start, TimeSpan End)? ProbeAndCacheAudibleRegion(string path)
		{
			if (_audibleRegionCache.TryGetValue(path, out var cached))
			{
				return cached;
			}
			var result = TryGetAudibleRegion(path);
			if (result is not null && result.Value.End > TimeSpan.Zero)
			{
				_audibleRegionCache.TryAdd(path, result.Value);
			}
			return result;
		}

		private static (TimeSpan Start, TimeSpan End)? TryGetAudibleRegion(string path)
		{
			try
			{
				using var reader = CreateReaderByExtension(path);
				// Use ISampleProvider for uniform float sample analysis.
				var sample = reader.ToSampleProvider();
				const float lowThreshold = AudioTransitionConfig.MusicTrimSilenceThreshold;   // silence level for the tail
				const float startThreshold = AudioTransitionConfig.MusicTrimHeadSilenceThreshold;  // audible level for the start
				const int lowWindowMs = AudioTransitionConfig.MusicTrimMinTrailingSilenceMs;
				const int quietWindowMs = AudioTransitionConfig.MusicTrimMinLeadingSilenceMs;
				const int sustainLowMs = AudioTransitionConfig.MusicTrimMinAudibleHeadMs;
				var format = sample.WaveFormat;
				var sr = format.SampleRate;
				var ch = Math.Max(1, format.Channels);
				var buffer = new float[Math.Max(2048, (int)(sr * ch * 0.05))];
				var frames = new List<double>(256);
				var frameLens = new List<int>(256);
				int read;
				long totalFrames = 0;
				while ((read = sample.Read(buffer, 0, buffer.Length)) > 0)
				{
					double sum = 0;
					for (var i = 0; i < read; i++)
					{
						var v = buffer[i];
						sum += v * v;
					}

					var rms = Math.Sqrt(sum / Math.Max(1, read));
					var fr = Math.Max(1, read / ch);
					frames.Add(rms);
					frameLens.Add(fr);
					totalFrames += fr;
				}

				if (totalFrames <= 0)
				{
					return (TimeSpan.Zero, TimeSpan.Zero);
				}

				// Start: skip a quiet lead-in that is followed by sustained sound.
				var lowFramesReq = (long)(sr * (lowWindowMs / 1000.0));
				var quietFramesReq = (long)(sr * (quietWindowMs / 1000.0));
				var sustainFramesReq = (long)(sr * (sustainLowMs / 1000.0));
				long startFrames = 0;
				long accLen = 0;
				bool inLeadIn = false;
				for (var i = 0; i < frames.Count; i++)
				{
					if (frames[i] <= startThreshold)
					{
						accLen += frameLens[i];
						inLeadIn = true;
						continue;
					}
					// require the following buckets to stay above the threshold long enough.
					long sustainLen = 0;
					for (var j = i; j < frames.Count && frames[j] > startThreshold; j++)
					{
						sustainLen += frameLens[j];
						if (sustainLen >= sustainFramesReq)
						{
							break;
						}
					}
					if (sustainLen >= sustainFramesReq)
					{
						if (inLeadIn && accLen >= quietFramesReq)
						{
							startFrames = accLen;
						}
						break;
					}
					// short burst: count it as part of the lead-in.
					accLen += frameLens[i];
					inLeadIn = true;
				}

				// End: from the back, skip the quiet tail.
				var endFrames = totalFrames;
				var accFromEnd = 0L;
				bool foundQuietTail = false;
				for (var i = frames.Count - 1; i >= 0; i--)
				{
					if (frames[i] <= lowThreshold)
					{
						accFromEnd += frameLens[i];
						foundQuietTail = true;
						continue;
					}

					if (foundQuietTail && accFromEnd >= lowFramesReq)
					{
						endFrames = totalFrames - accFromEnd;
					}
					break;
				}

				// Pad the estimated range and clamp it to the clip length.
				var startSec = (double)startFrames / sr;
				var endSec = (double)endFrames / sr;
				const double preHead = AudioTransitionConfig.MusicTrimHeadPadMs / 1000.0;
				const double postTail = AudioTransitionConfig.MusicTrimTailPadMs / 1000.0;
				startSec -= preHead;
				if (startSec < 0) { startSec = 0; }
				endSec += postTail;
				if (endSec < 0) { endSec = 0; }
				var totalSeconds = reader.TotalTime.TotalSeconds;
				if (totalSeconds > 0)
				{
					if (startSec > totalSeconds) { startSec = totalSeconds; }
					if (endSec > totalSeconds) { endSec = totalSeconds; }
				}
				if (endSec < startSec) { endSec = startSec; }
				return (TimeSpan.FromSeconds(startSec), TimeSpan.FromSeconds(endSec));
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Minimal extension-based reader selection:
		/// - buffered server audio → served from memory
		/// - .wav → WaveFileReader
		/// - .mp3 → Mp3FileReader
		/// - .ogg → VorbisWaveReader
		/// - everything else → AudioFileReader
		/// </summary>
		private static WaveStream CreateReaderByExtension(string path)
		{
			if (ServerAudioBuffer.TryGet(path, out var bytes, out var ext))
			{
				return AudioPlaybackPaths.OpenWaveStreamFromBytes(bytes, ext);
			}
			var ext2 = Path.GetExtension(path).ToLowerInvariant();
			switch (ext2)
			{
				case ".wav":
					return new WaveFileReader(path);
				case ".mp3":
					return new Mp3FileReader(path);
				case ".ogg":
					return new VorbisWaveReader(path);
				default:
					return new AudioFileReader(path);
			}
		}

		/// <summary>
		/// Löst einen Key über das aktive Soundset in einen Dateipfad auf; fehlende Keys werden protokolliert.
		/// </summary>
		private bool TryResolvePath(string key, out string path)
		{
			path = string.Empty;
			if (string.IsNullOrWhiteSpace(key))
			{
				return false;
			}
			if (_soundsets.TryResolve(key, out path) && !string.IsNullOrWhiteSpace(path))
			{
				return true;
			}
			try { Utils.Log.AudioWarn("Audio manifest key missing: {0}", key); } catch { }
			return false;
		}

		private static void EnsureExistsOrThrow(string key, string path)
		{
			if (string.IsNullOrWhiteSpace(path) || !AudioPlaybackPaths.IsAvailable(path))
			{
				var msg = $"Audio file missing. key='{key}', path='{path}'";
				try { Utils.Log.AudioWarn(msg); } catch { }
				return;
			}
		}

		public void Dispose()
		{
			try { _direct.Dispose(); } catch { }
			try { _engine.Dispose(); } catch { }
		}
	}
}
