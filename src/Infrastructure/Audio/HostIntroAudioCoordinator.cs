using System;
using System.Threading;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Host-Intro über Server-Audio: merkt sich, ob der Entrance zum laufenden Host-PRE schon gespielt wurde,
    /// und blendet vom Host-PRE in den Entrance über.
    /// </summary>
    public sealed class HostIntroAudioCoordinator
    {
        private const string HostEntranceKey = "sfx.host.entrance";
        private static readonly TimeSpan PreToEntranceCrossfade = TimeSpan.FromMilliseconds(900);

        public static HostIntroAudioCoordinator Instance { get; } = new HostIntroAudioCoordinator();

        private int _preEntranceActive;
        private int _entrancePlayed;

        private HostIntroAudioCoordinator()
        {
        }

        /// <summary>Host-PRE läuft: der nächste Entrance darf einmal gespielt werden.</summary>
        public void OnPreEntranceStarted(AudioBus bus)
        {
            Volatile.Write(ref _entrancePlayed, 0);
            Volatile.Write(ref _preEntranceActive, bus != null ? 1 : 0);
        }

        /// <summary>True, wenn der Entrance zum aktuellen Host-PRE bereits gespielt wurde.</summary>
        public bool ShouldIgnoreServerEntrance() => Volatile.Read(ref _entrancePlayed) != 0;

        /// <summary>Entrance einblenden, Host-PRE und abbrechbares One-Shot gleichzeitig ausblenden.</summary>
        public async Task PlayEntranceAsync(AudioBus bus, CancellationToken ct)
        {
            if (bus == null || ct.IsCancellationRequested) return;
            if (Interlocked.Exchange(ref _entrancePlayed, 1) != 0) return;

            var hadPre = Interlocked.Exchange(ref _preEntranceActive, 0) != 0;
            try { await bus.PlayOneShotSoftAsync(HostEntranceKey, PreToEntranceCrossfade).ConfigureAwait(false); }
            catch { try { await bus.PlayAsync(HostEntranceKey).ConfigureAwait(false); } catch { } }

            if (!hadPre) return;
            try { await bus.StopLoopingSfxSoftAsync(PreToEntranceCrossfade).ConfigureAwait(false); } catch { }
            try { bus.StopStoppableOneShotSfx((int)PreToEntranceCrossfade.TotalMilliseconds, false); } catch { }
        }
    }
}
