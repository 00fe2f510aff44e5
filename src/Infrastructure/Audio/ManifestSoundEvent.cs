/*
 * Sound events the manifest player resolves sounds for.
 */
namespace WerWirdMillionaer.Infrastructure.Audio;

public enum ManifestSoundEvent
{
    FinalAnswer,
    CorrectAnswer,
    WrongAnswer,
    LifelineUsed
}
