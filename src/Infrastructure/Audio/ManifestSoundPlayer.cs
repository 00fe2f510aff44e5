/*
 * Plays the first candidate key that ManifestKeyPolicy builds from a sound context through the
 * shared audio bus. Before playing, correct and wrong answer events stop running audio depending
 * on the level. Failures of these stops and of playback are swallowed; only a null context throws.
 */
namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Spielt den ersten Fallback-Kandidaten ab.
/// </summary>
public sealed class ManifestSoundPlayer
{
    public async Task PlayAsync(ManifestSoundContext ctx)
    {
        if (ctx == null)
            throw new ArgumentNullException(nameof(ctx));

        var keys = ManifestKeyPolicy.BuildCandidates(ctx);
        if (keys.Count == 0)
            return;
        var key = keys[0];
            var bus = AudioBusAccessor.Get();

            var isL5Decision = ctx.Level == 5 &&
                               (ctx.Event == ManifestSoundEvent.CorrectAnswer ||
                                ctx.Event == ManifestSoundEvent.WrongAnswer);

            var isL6Decision = ctx.Level == 6 &&
                               (ctx.Event == ManifestSoundEvent.CorrectAnswer ||
                                ctx.Event == ManifestSoundEvent.WrongAnswer);

            // The level checks overlap. At level 6 a decision stops both looping effects and
            // stoppable one-shots, from level 7 on only the one-shots, and at level 5 only the
            // music.
            var isMainDecision = ctx.Level >= 6 &&
                                 (ctx.Event == ManifestSoundEvent.CorrectAnswer ||
                                  ctx.Event == ManifestSoundEvent.WrongAnswer);

            if (isL5Decision)
            {
                try { bus.StopMusic(); } catch { /* ignore */ }
            }

            if (isL6Decision)
            {
                try { bus.StopLoopingSfx(); } catch { /* ignore */ }
            }

            if (isMainDecision)
            {
                try { bus.StopStoppableOneShotSfx(120, false); } catch { /* ignore */ }
            }

            try
            {
                await bus.PlayAsync(key);
            }
            catch
            {
                // Fehlende Datei ist erlaubt.
            }
}
}
