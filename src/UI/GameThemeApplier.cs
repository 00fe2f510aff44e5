/*
 * Applies the server colours to the game board by passing it to ServerThemeApplier with the token
 * dictionary currently held in GameThemeContext, so the board reflects the last theme stored
 * there.
 */
using WerWirdMillionaer.Controls;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Wendet Server-Theme-Tokens auf den Spieltisch (Board + HUD) an.
    /// Tokens stammen ausschließlich vom Server (<see cref="GameThemeContext"/>).
    /// </summary>
    public static class GameThemeApplier
    {
        /// <summary>Gesamter Spieltisch (GameBoard + LifelinesHud) — einheitliche Themenfarben.</summary>
        public static void ApplyToBoard(GameBoard board)
        {
            ServerThemeApplier.ApplyToBoard(board, GameThemeContext.Tokens);
        }
    }
}
