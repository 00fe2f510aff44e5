/*
 * Settings for the host sequence: three sound keys and four timing values, with TimeSpan views
 * that clamp negatives to zero, so IntroToPreCrossfadeMs = -50 gives TimeSpan.Zero. The defaults
 * equal the values in HostSequenceTimings.
 */
using System;

namespace WerWirdMillionaer.Utils
{
    public sealed class HostSequenceSettings
    {
        // Welche SoundKeys benutzt werden
        public string IntroKey { get; set; } = "music.intro";
        public string PreKey { get; set; } = "sfx.host.pre_entrance";
        public string EntranceKey { get; set; } = "sfx.host.entrance";

        // Timing
        public double IntroDurationSeconds { get; set; } = 30.0;
        /// <summary>
        /// JSON binds to these plain numeric properties, while the TimeSpan views below are
        /// read-only.
        /// </summary>
        public int IntroToPreCrossfadeMs { get; set; } = 900;
        public int PreToEntranceCrossfadeMs { get; set; } = 260;
        public int TinyFadeInMs { get; set; } = 10;

        // Komfort-Properties für interne Nutzung
        public TimeSpan IntroDuration =>
            TimeSpan.FromSeconds(Math.Max(0, IntroDurationSeconds));

        public TimeSpan IntroToPreCrossfade =>
            TimeSpan.FromMilliseconds(Math.Max(0, IntroToPreCrossfadeMs));

        public TimeSpan PreToEntranceCrossfade =>
            TimeSpan.FromMilliseconds(Math.Max(0, PreToEntranceCrossfadeMs));

        public TimeSpan TinyFadeIn =>
            TimeSpan.FromMilliseconds(Math.Max(0, TinyFadeInMs));
    }
}
