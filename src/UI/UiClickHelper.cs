/*
 * Plays the shared click sound and swallows any exception, so an audio failure never reaches the
 * caller.
 */
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    internal static class UiClickHelper
    {
        internal static void TryPlay()
        {
            try { AudioBusAccessor.Get().PlayClick(); } catch { /* audio optional */ }
        }
    }
}
