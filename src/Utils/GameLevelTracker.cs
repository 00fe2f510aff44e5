/*
 * Holds the current level index as process-wide static state, starting at 0.
 */
namespace WerWirdMillionaer.Utils
{
    public static class GameLevelTracker
    {
        public static int CurrentLevelIndex { get; set; } = 0;
    }
}
