/*
 * Holds the question and answer area of a GameBoard. The board places its question and answer
 * elements inside this control; the windows only toggle it, mark it for the audience screen and
 * pass theme tokens to it. Both may be called from any thread; they run on the dispatcher.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Controls
{
    /// <summary>Frage-/Antwortbereich des Spielbretts (schlichter Container).</summary>
    public class QuestionBoard : UserControl
    {
        /// <summary>Set on the audience (projector) window.</summary>
        public bool IsAudienceMode { get; set; }

        /// <summary>Set where the fastest-finger reveal is shown to the audience.</summary>
        public bool IsFfAudienceDisplay { get; set; }

        public void SetBoardVisible(bool visible)
            => Dispatcher.RunOnUi(() => Visibility = visible ? Visibility.Visible : Visibility.Hidden);

        public void ApplyTheme(IReadOnlyDictionary<string, string> tokens) => Dispatcher.RunOnUi(() =>
        {
            // Null or empty token sets change nothing; absent or unparsable tokens are skipped.
            if (tokens == null || tokens.Count == 0)
                return;

            if (TryParseBrush(tokens, "board_background", out var background))
                Background = background;
            if (TryParseBrush(tokens, "question_foreground", out var foreground))
                Foreground = foreground;
        });

        private static bool TryParseBrush(IReadOnlyDictionary<string, string> tokens, string key, out SolidColorBrush brush)
        {
            brush = new SolidColorBrush();
            if (!tokens.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
                return false;
            try
            {
                if (ColorConverter.ConvertFromString(raw.Trim()) is not Color color)
                    return false;
                brush = new SolidColorBrush(color);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
