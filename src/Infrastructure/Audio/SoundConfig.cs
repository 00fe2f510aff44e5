/*
 * Plain settings for the game's sound cues, grouped into the host entrance sequence, UI effects
 * and question background beds. The initializers fill in defaults, so a fresh instance is usable
 * without any file. Sounds are named by string keys, and timings are plain seconds or
 * milliseconds. The TimeSpan helpers clamp negative values to zero.
 */
using System;
using System.Collections.Generic;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    public sealed class SoundConfig
    {
        public string VariantKey { get; set; } = "default";

        public HostSequenceConfig Host { get; set; } = new HostSequenceConfig();
        public UiSfxConfig Ui { get; set; } = new UiSfxConfig();
        public QuestionAudioConfig Questions { get; set; } = new QuestionAudioConfig();

        public sealed class HostSequenceConfig
        {
            public string IntroKey { get; set; } = "music.intro";
            public string PreKey { get; set; } = "sfx.host.pre_entrance";
            public string EntranceKey { get; set; } = "sfx.host.entrance";
            public string AudienceApplauseKey { get; set; } = "sfx.studio.applause_2";

            public double IntroDurationSeconds { get; set; } = 30;
            public int IntroToPreCrossfadeMs { get; set; } = 900;
            public int PreToEntranceCrossfadeMs { get; set; } = 900;
            public int TinyFadeInMs { get; set; } = 10;
            /// <summary>
            /// These two delays have no TimeSpan helper, so nothing here clamps them.
            /// </summary>
            public int AudienceApplauseDelayMs { get; set; } = 13000;
            public int PreEntranceAutoTriggerMs { get; set; } = 8000;

            /// <summary>
            /// Math.Max clamps negative values, e.g. IntroDurationSeconds of -5 gives TimeSpan.Zero
            /// while 30 gives 30 seconds. The helpers below work the same way.
            /// </summary>
            public TimeSpan IntroDuration => TimeSpan.FromSeconds(Math.Max(0, IntroDurationSeconds));
            public TimeSpan IntroToPreCrossfade => TimeSpan.FromMilliseconds(Math.Max(0, IntroToPreCrossfadeMs));
            public TimeSpan PreToEntranceCrossfade => TimeSpan.FromMilliseconds(Math.Max(0, PreToEntranceCrossfadeMs));
            public TimeSpan TinyFadeIn => TimeSpan.FromMilliseconds(Math.Max(0, TinyFadeInMs));
        }

        public sealed class UiSfxConfig
        {
            public string HotseatIntroKey { get; set; } = "sfx.intro.hotseat";
            public string LightsDownKey { get; set; } = "sfx.lightsdown";
        }

        public sealed class QuestionAudioConfig
        {
            public int ManualStartFromLevel { get; set; } = 6;

            /// <summary>
            /// Maps a question level to a bed key. It is empty by default and DefaultBedKey is
            /// null, so a fresh instance names no bed at all.
            /// </summary>
            public Dictionary<int, string> BedByLevel { get; set; } = new Dictionary<int, string>();
            public string? DefaultBedKey { get; set; } = null;

            public int BedFadeInMs { get; set; } = 600;
            public int BedFadeOutMs { get; set; } = 600;
            public int BedCrossfadeMs { get; set; } = 600;

            public TimeSpan FadeIn => TimeSpan.FromMilliseconds(Math.Max(0, BedFadeInMs));
            public TimeSpan FadeOut => TimeSpan.FromMilliseconds(Math.Max(0, BedFadeOutMs));
            public TimeSpan Crossfade => TimeSpan.FromMilliseconds(Math.Max(0, BedCrossfadeMs));
        }
    }
}
