/*
 * Overlays a fixed "DEVELOPMENT" text badge on the stage grid of each given game window, but only
 * when the resolved update channel is development. Null windows are skipped. A window whose
 * content is neither a grid nor a Viewbox wrapping a grid gets no badge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer
{
    /// <summary>
    /// Sichtbare Kennung, wenn UpdateChannel=development aktiv ist.
    /// Production-Builds und Kanal production bleiben unveraendert.
    /// </summary>
    public static class DevelopmentChannelIndicator
    {
        private const string BadgeText = "DEVELOPMENT";

        public static void ApplyToAllGameWindows(UI.Host? host, UI.Contestant? contestant, UI.Audience? audience)
        {
            if (UpdateChannelStore.Resolve() != "development")
                return;

            if (host is not null)
                EnsureBadge(FindStageGrid(host));
            if (contestant is not null)
                EnsureBadge(FindStageGrid(contestant));
            if (audience is not null)
                EnsureBadge(FindStageGrid(audience));
        }

        /// <summary>
        /// Handles two layouts: a grid scaled inside a Viewbox, or a grid set directly as the
        /// window content. Any other content returns null.
        /// </summary>
        private static Grid? FindStageGrid(Window window)
        {
            if (window.Content is Viewbox vb && vb.Child is Grid grid)
                return grid;
            return window.Content as Grid;
        }

        private static void EnsureBadge(Grid? stageGrid)
        {
            if (stageGrid is null)
                return;

            // IsHitTestVisible false lets clicks pass through the badge to the controls beneath
            // it. The margin keeps it off the top-left window edge.
            var badge = new TextBlock
            {
                Text = BadgeText,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Opacity = 0.92,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(14, 10, 0, 0)
            };

            // A z-index of 200 draws the badge above sibling elements with a lower z-index. The
            // zero-depth black shadow outlines the white text against light backgrounds.
            Panel.SetZIndex(badge, 200);
            badge.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 4,
                ShadowDepth = 0,
                Opacity = 0.85
            };

            // Each call appends a new TextBlock to the grid's children.
            stageGrid.Children.Add(badge);
        }
    }
}
