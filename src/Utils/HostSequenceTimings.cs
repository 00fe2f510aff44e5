/*
 * Fixed timing constants for the host sequence: a 30 s intro, a 900 ms intro-to-pre crossfade, a
 * 260 ms pre-to-entrance crossfade and a 10 ms fade-in.
 */
using System;

namespace WerWirdMillionaer.Utils
{
    public static class HostSequenceTimings
    {
        public static readonly TimeSpan IntroDuration = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan IntroToPreCrossfade = TimeSpan.FromMilliseconds(900);
        public static readonly TimeSpan PreToEntranceCrossfade = TimeSpan.FromMilliseconds(260);
        public static readonly TimeSpan TinyFadeIn = TimeSpan.FromMilliseconds(10);
    }
}
