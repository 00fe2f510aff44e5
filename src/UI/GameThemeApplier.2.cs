/*
 * Keeps the current theme tokens (string keys mapped to color strings) in static state and offers
 * lookups on them. Apply stores the preset key and tokens, then hands them to ServerThemeApplier.
 * GameThemeApplier.ApplyToBoard pushes the stored tokens onto a given board. Every lookup returns
 * null or a fallback when a key is missing.
 */
using System.Windows.Media;
using WerWirdMillionaer.Controls;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Client-wants-more Theme-Presets — API in <see cref="ServerThemeApplier"/>, Quelle in <see cref="GameThemeContext"/>.
    /// </summary>
    public static class GameThemeApplier
    {
        public static void ApplyToBoard(GameBoard board)
        {
            ServerThemeApplier.ApplyToBoard(board, GameThemeContext.Tokens);
        }
    }

    /// <summary>Statische Verteiler-Klasse: ruft <see cref="ServerThemeApplier.Apply"/> bei Theme-Antwort.</summary>
    public static class GameThemeContext
    {
        /// <summary>
        /// Trimmed preset name from the last accepted Apply; it is an empty string when none was
        /// given.
        /// </summary>
        public static string PresetKey { get; private set; } = string.Empty;

        public static System.Collections.Generic.IReadOnlyDictionary<string, string> Tokens { get; private set; }
            = new System.Collections.Generic.Dictionary<string, string>();

        public static void Apply(string presetKey, System.Collections.Generic.IReadOnlyDictionary<string, string> tokens)
        {
            // A null or empty token set is ignored entirely, so the previous preset key and tokens
            // stay in effect.
            if (tokens == null || tokens.Count == 0)
                return;
            PresetKey = string.IsNullOrWhiteSpace(presetKey) ? string.Empty : presetKey.Trim();
            ApplyTokens(tokens);
            ServerThemeApplier.Apply(Tokens);
        }

        /// <summary>
        /// Stores the tokens without calling ServerThemeApplier; a null argument becomes an empty
        /// dictionary, so Tokens is never null.
        /// </summary>
        public static void ApplyTokens(System.Collections.Generic.IReadOnlyDictionary<string, string> tokens)
        {
            Tokens = tokens ?? new System.Collections.Generic.Dictionary<string, string>();
        }

        public static Brush? GetBrush(string tokenKey)
        {
            if (!Tokens.TryGetValue(tokenKey, out var hex))
                return null;
            return ServerThemeApplier.CreateBrush(hex);
        }

        public static Color? GetColor(string tokenKey)
        {
            if (!Tokens.TryGetValue(tokenKey, out var hex))
                return null;
            // A token whose value does not parse as a color gives null, just like a missing key.
            return ServerThemeApplier.TryParseColor(hex, out var color)
                ? (Color?)color
                : null;
        }

        public static Brush? GetResourceBrush(string resourceKey)
        {
            // Reads from the application's resource dictionary, not from the tokens; it gives null
            // when there is no running Application or the resource is not a Brush.
            return System.Windows.Application.Current?.Resources[resourceKey] as Brush;
        }

        public static string GetColorHex(string tokenKey, string fallback = "#FFFFFFFF")
        {
            var color = GetColor(tokenKey);
            // A found color is rendered with Color.ToString in #AARRGGBB form; a missing or
            // unparsable token returns the fallback unchanged.
            return color.HasValue ? color.Value.ToString() : fallback;
        }

        /// <summary>
        /// True only when the board_style token equals "millionenshow", ignoring case.
        /// </summary>
        public static bool IsMillionenshowBoard
            => Tokens.TryGetValue("board_style", out var style)
               && string.Equals(style, "millionenshow", System.StringComparison.OrdinalIgnoreCase);
    }
}
