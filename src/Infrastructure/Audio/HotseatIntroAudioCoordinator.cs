/*
 * Keeps a thread-safe count of running hotseat intro sequences in one shared instance. Starting a
 * sequence increments the count and finishing one decrements it. Nothing shown here reads the
 * count.
 */
using System.Threading;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Zählt laufende Hotseat-Intro-Sequenzen (sfx.intro.hotseat mit Applaus) der Server-Audio-Kette.
    /// </summary>
    public sealed class HotseatIntroAudioCoordinator
    {
        public static HotseatIntroAudioCoordinator Instance { get; } = new HotseatIntroAudioCoordinator();

        private int _activeSequences;

        private HotseatIntroAudioCoordinator()
        {
        }

        public void OnSequenceStarted() => Interlocked.Increment(ref _activeSequences);

        public void OnSequenceFinished()
        {
            // A finish without a matching start would go below zero, so the count is clamped back
            // to 0.
            if (Interlocked.Decrement(ref _activeSequences) < 0)
                Interlocked.Exchange(ref _activeSequences, 0);
        }

        public void Reset() => Interlocked.Exchange(ref _activeSequences, 0);
    }
}
