/*
 * Maps a sound event context to a list of manifest keys to try. The list holds one key, or none
 * when the event, level or lifeline code gives no key. Answer events use levels 1–15, and a
 * level-10 correct answer whose variant contains "risk" gets its own key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    public static class ManifestKeyPolicy
    {
        public static IReadOnlyList<string> BuildCandidates(ManifestSoundContext ctx)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));

            // Negative levels are raised to 0, which the key helpers then reject as outside 1–15.
            int level = Math.Max(0, ctx.Level);
            string lifeline = ManifestSoundContext.NormalizeToken(ctx.LifelineCode);
            string variant = ManifestSoundContext.NormalizeToken(ctx.VariantKey);

            string? primaryKey = ctx.Event switch
            {
                ManifestSoundEvent.FinalAnswer => GetFinalAnswerKey(level),
                ManifestSoundEvent.CorrectAnswer => GetCorrectKey(level, variant),
                ManifestSoundEvent.WrongAnswer => GetWrongKey(level),
                ManifestSoundEvent.LifelineUsed => !string.IsNullOrEmpty(lifeline)
                    ? $"sfx.lifeline.used.code_{lifeline}"
                    : string.Empty,
                _ => string.Empty
            };

            // Unknown events and out-of-range levels yield an empty string, and the caller then
            // receives an empty list.
            if (string.IsNullOrWhiteSpace(primaryKey))
                return Array.Empty<string>();

            return new[] { primaryKey };
        }

        private static string GetCorrectKey(int level, string variantKey = "")
        {
            if (level < 1 || level > 15) return string.Empty;
            // The match is a case-insensitive substring test, so any variant containing "risk"
            // selects the risk key, but only on level 10.
            if (level == 10 && variantKey.Contains("risk", StringComparison.OrdinalIgnoreCase))
                return "sfx.question.correct.level_10.risk";
            return $"sfx.question.correct.level_{level}";
        }

        private static string GetWrongKey(int level)
        {
            if (level < 1 || level > 15) return string.Empty;
            return $"sfx.question.wrong.level_{level}";
        }

        private static string GetFinalAnswerKey(int level)
        {
            if (level < 1 || level > 15) return string.Empty;
            return $"sfx.question.final_answer.level_{level}";
        }
    }
}
