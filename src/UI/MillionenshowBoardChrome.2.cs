/*
 * Styles question and answer panels as the hexagonal Millionenshow board whenever the theme token
 * board_style equals millionenshow, ignoring case, and otherwise returns panels to the rounded
 * classic look. ApplyPanel sets the border, padding, brushes and clip together, while
 * UpdatePanelClip only recomputes the clip. The hexagon is cut from ActualWidth and ActualHeight,
 * so no clip is set until layout has sized the element, and UpdatePanelClip must be called again
 * after each resize. Theme tokens are read on every call, so a theme switch takes effect at the
 * next call.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Behält die bisherigen Control- und Event-Strukturen bei, ändert aber nur die sichtbare WPF- und Theme-Schicht.
    /// </summary>
    public static class MillionenshowBoardChrome
    {
        /// <summary>
        /// Evaluated on every access with nothing cached; a missing board_style token counts as
        /// inactive.
        /// </summary>
        public static bool IsActive =>
            GameThemeContext.Tokens.TryGetValue("board_style", out var boardStyle) &&
            string.Equals(boardStyle, "millionenshow", StringComparison.OrdinalIgnoreCase);

        public static void UpdatePanelClip(Border border, bool isQuestion)
        {
            if (border is null || !IsActive)
            {
                return;
            }

            UpdateHexClip(border, isQuestion);
        }

        public static void ApplyPanel(Border border, bool isQuestion)
        {
            if (border is null)
            {
                return;
            }

            if (!IsActive)
            {
                // Classic mode removes the hex clip and the local brushes, so a panel switched
                // back from the board style keeps neither.
                RestoreClassicPanel(border, isQuestion);
                return;
            }

            border.CornerRadius = new CornerRadius(0);
            border.BorderThickness = new Thickness(3);
            border.Padding = isQuestion
                ? new Thickness(40, 8, 40, 8)
                : new Thickness(32, 6, 32, 6);
            border.BorderBrush = CreateMetallicBorderBrush();
            // The background falls back from the BoardBackgroundGradientBrush resource to the
            // board_background token and finally to a transparent brush.
            border.Background = GameThemeContext.GetResourceBrush("BoardBackgroundGradientBrush")
                ?? GameThemeContext.GetBrush("board_background")
                ?? Brushes.Transparent;

            // Clips at once if the border already has a size; before the first layout pass this
            // does nothing, and UpdatePanelClip has to apply the clip later.
            UpdateHexClip(border, isQuestion);
        }

        public static void ApplyTypography(TextBlock questionText, params ContentControl[] answerLabels)
        {
            if (!IsActive)
            {
                return;
            }

            // Resolved once and shared by the question and every non-null label; labels get Bold
            // here, while ApplyAnswerTexts uses SemiBold for the answer text blocks.
            var fontFamily = ResolveBoardFont();
            questionText.FontFamily = fontFamily;
            questionText.FontWeight = FontWeights.Bold;

            foreach (var label in answerLabels)
            {
                if (label is null)
                {
                    continue;
                }

                label.FontFamily = fontFamily;
                label.FontWeight = FontWeights.Bold;
            }
        }

        public static void ApplyAnswerTexts(params TextBlock[] answerTexts)
        {
            if (!IsActive)
            {
                return;
            }

            var fontFamily = ResolveBoardFont();
            foreach (var textBlock in answerTexts)
            {
                if (textBlock is null)
                {
                    continue;
                }

                textBlock.FontFamily = fontFamily;
                textBlock.FontWeight = FontWeights.SemiBold;
            }
        }

        /// <summary>
        /// Builds an elongated hexagon with flat top and bottom edges inset by the depth and points
        /// at mid-height on both sides. For a 400×60 answer panel, UpdateHexClip passes 60 × 0.28 =
        /// 16.8, which lies inside the clamp range 4..27 (45 % of 60), giving the points (16.8,0),
        /// (383.2,0), (400,30), (383.2,60), (16.8,60), (0,30).
        /// </summary>
        public static Geometry CreateHexGeometry(double width, double height, double pointDepth)
        {
            if (width <= 0 || height <= 0)
            {
                return Geometry.Empty;
            }

            var depth = Math.Clamp(pointDepth, 4, Math.Min(width, height) * 0.45);
            var midY = height / 2.0;
            var figure = new PathFigure(
                new Point(depth, 0),
                new PathSegment[]
                {
                    new LineSegment(new Point(width - depth, 0), isStroked: true),
                    new LineSegment(new Point(width, midY), isStroked: true),
                    new LineSegment(new Point(width - depth, height), isStroked: true),
                    new LineSegment(new Point(depth, height), isStroked: true),
                    new LineSegment(new Point(0, midY), isStroked: true),
                },
                closed: true);

            return new PathGeometry(new[] { figure });
        }

        private static void RestoreClassicPanel(Border border, bool isQuestion)
        {
            border.CornerRadius = new CornerRadius(24);
            border.BorderThickness = new Thickness(3);
            border.Padding = isQuestion
                ? new Thickness(32, 8, 32, 8)
                : new Thickness(24, 6, 24, 6);
            border.Clip = null;

            // ClearValue drops the brushes that ApplyPanel set locally, so whatever style or
            // default value the border otherwise has becomes effective again.
            border.ClearValue(Border.BackgroundProperty);
            border.ClearValue(Border.BorderBrushProperty);
        }

        private static void UpdateHexClip(Border border, bool isQuestion)
        {
            var width = border.ActualWidth;
            var height = border.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Questions get a flatter point than answers: at a height of 100 the depth is 16 for a
            // question panel and 28 for an answer panel.
            var pointRatio = isQuestion ? 0.16 : 0.28;
            border.Clip = CreateHexGeometry(width, height, height * pointRatio);
        }

        private static Brush CreateMetallicBorderBrush()
        {
            // The border runs from a lightened tone at the top to the base color at 0.45, drops
            // sharply to a darkened tone at 0.55, then rises back to the light tone at the bottom.
            // Without a parseable answer_border token the border is plain silver.
            if (GameThemeContext.Tokens.TryGetValue("answer_border", out var colorText) &&
                ServerThemeApplier.TryParseColor(colorText, out var baseColor))
            {
                var high = AdjustBrightness(baseColor, 0.35);
                var mid = baseColor;
                var low = AdjustBrightness(baseColor, -0.22);

                return new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(high, 0.0),
                        new GradientStop(mid, 0.45),
                        new GradientStop(low, 0.55),
                        new GradientStop(high, 1.0),
                    },
                };
            }

            return Brushes.Silver;
        }

        private static FontFamily ResolveBoardFont()
        {
            // An empty or whitespace-only font_board token, or a name whose FontFamily
            // construction throws, leads to Arial Black.
            if (GameThemeContext.Tokens.TryGetValue("font_board", out var fontName) &&
                !string.IsNullOrWhiteSpace(fontName))
            {
                try
                {
                    return new FontFamily(fontName.Trim());
                }
                catch
                {
                    // Fällt auf die unten gesetzte Standardschrift zurück.
                }
            }

            return new FontFamily("Arial Black");
        }

        private static Color AdjustBrightness(Color color, double factor)
        {
            // Positive factors move each channel toward 255, negative ones scale it toward 0, and
            // alpha is kept. With R = 100, factor 0.35 gives 100 + 155 × 0.35 = 154.25, stored as
            // 154; factor -0.22 gives 100 × 0.78 = 78.
            if (factor >= 0)
            {
                return Color.FromArgb(
                    color.A,
                    Clamp(color.R + ((255 - color.R) * factor)),
                    Clamp(color.G + ((255 - color.G) * factor)),
                    Clamp(color.B + ((255 - color.B) * factor)));
            }

            var amount = Math.Abs(factor);
            return Color.FromArgb(
                color.A,
                Clamp(color.R * (1.0 - amount)),
                Clamp(color.G * (1.0 - amount)),
                Clamp(color.B * (1.0 - amount)));
        }

        /// <summary>
        /// Math.Round rounds midpoints to even by default, so 2.5 becomes 2; the result is then
        /// clamped to 0..255 before the byte cast.
        /// </summary>
        internal static byte Clamp(double value)
            => (byte)Math.Clamp(Math.Round(value), 0, 255);
    }
}
