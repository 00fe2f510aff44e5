/*
 * Colours answer controls by state: normal, locked, correct, wrong or disabled, each as a
 * background and text brush pair. ResetControl is the only member that restores full opacity and
 * re-enables the control. A control marked disabled therefore stays half transparent and disabled
 * after a later MarkLocked, MarkCorrect or MarkWrong until it is reset.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace WerWirdMillionaer.UI
{
    public static class AnswerVisualHelper
    {
        // Palette
        private static readonly Brush NormalBackground = new SolidColorBrush(Color.FromRgb(20, 40, 100));
        private static readonly Brush NormalText = Brushes.White;

        private static readonly Brush LockedBackground = new SolidColorBrush(Color.FromRgb(255, 165, 0)); // orange
        private static readonly Brush LockedText = Brushes.Black;

        private static readonly Brush CorrectBackground = new SolidColorBrush(Color.FromRgb(0, 180, 0));
        private static readonly Brush CorrectText = Brushes.White;

        private static readonly Brush WrongBackground = new SolidColorBrush(Color.FromRgb(200, 30, 30));
        private static readonly Brush WrongText = Brushes.White;

        /// <summary>
        /// The disabled background has alpha 120 of 255, so what lies behind shows through;
        /// MarkDisabled also halves the opacity.
        /// </summary>
        private static readonly Brush DisabledBackground = new SolidColorBrush(Color.FromArgb(120, 80, 80, 80)); // transparent overlay
        private static readonly Brush DisabledText = Brushes.LightGray;

        public static void ResetControl(Control c)
        {
            c.Background = NormalBackground;
            c.Foreground = NormalText;
            c.Opacity = 1.0;
            c.IsEnabled = true;
        }

        /// <summary>
        /// Resets every given control in order; calling with no arguments does nothing.
        /// </summary>
        public static void ResetAll(params Control[] arr)
        {
            foreach (var c in arr)
                ResetControl(c);
        }

        public static void MarkLocked(Control c)
        {
            c.Background = LockedBackground;
            c.Foreground = LockedText;
        }

        public static void MarkCorrect(Control c)
        {
            c.Background = CorrectBackground;
            c.Foreground = CorrectText;
        }

        public static void MarkWrong(Control c)
        {
            c.Background = WrongBackground;
            c.Foreground = WrongText;
        }

        public static void MarkDisabled(Control c)
        {
            c.Background = DisabledBackground;
            c.Foreground = DisabledText;
            c.Opacity = 0.5;
            c.IsEnabled = false;
        }
    }
}
