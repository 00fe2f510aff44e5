/*
 * Static store for the theme preset key and the token dictionary received from the server, plus
 * helpers that turn a token's hex value into a brush, a colour or a colour string. Apply stores
 * the data and pushes the tokens to ServerThemeApplier. The getters look up the current dictionary
 * on every call, so they reflect the last stored tokens.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Media = System.Windows.Media;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Globaler Zugriff auf den vom Server geladenen Game-Theme-Preset (Farben, Positionen, Welt).
    /// Der Client überschreibt Server-Tokens nicht — nur Anzeige.
    /// </summary>
    public static class GameThemeContext
    {
        public static string PresetKey { get; private set; } = string.Empty;

        /// <summary>
        /// Starts empty, so every lookup returns null or the fallback until a theme arrives.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Tokens { get; private set; } =
            new Dictionary<string, string>();

        public static void Apply(string presetKey, IReadOnlyDictionary<string, string>? tokens)
        {
            // A null or empty token set is ignored completely; the previous preset key and tokens
            // remain.
            if (tokens == null || tokens.Count == 0)
                return;
            // A blank key is stored as empty, otherwise trimmed, e.g. " classic " becomes
            // "classic".
            PresetKey = string.IsNullOrWhiteSpace(presetKey) ? string.Empty : presetKey.Trim();
            ApplyTokens(tokens);
            ServerThemeApplier.Apply(Tokens);
        }

        /// <summary>
        /// Replaces the tokens without pushing them to ServerThemeApplier; null becomes an empty
        /// dictionary.
        /// </summary>
        public static void ApplyTokens(IReadOnlyDictionary<string, string>? tokens)
        {
            Tokens = tokens ?? new Dictionary<string, string>();
        }

        /// <summary>Immer aktuelles Theme-Dictionary (nicht Button-Snapshot) verwenden.</summary>
        public static Media.Brush? GetBrush(string tokenKey)
        {
            if (!Tokens.TryGetValue(tokenKey, out var hex))
                return null;
            return ServerThemeApplier.CreateBrush(hex);
        }

        public static Media.Color? GetColor(string tokenKey)
        {
            if (!Tokens.TryGetValue(tokenKey, out var hex))
                return null;
            // A value that does not parse gives null, the same as a missing key.
            if (!ServerThemeApplier.TryParseColor(hex, out var color))
                return null;
            return color;
        }

        /// <summary>Thema per Application.Resources — gleiche Brushes wie server_theme.xaml.</summary>
        public static Media.Brush? GetResourceBrush(string resourceKey)
            => Application.Current?.Resources[resourceKey] as Media.Brush;

        public static string GetColorHex(string tokenKey, string fallback = "")
        {
            var color = GetColor(tokenKey);
            // WPF Color.ToString yields the "#AARRGGBB" form; a missing or unparseable token
            // returns the fallback instead.
            return color.HasValue ? color.Value.ToString() : fallback;
        }

        /// <summary>
        /// True only when the "board_style" token equals "millionenshow", ignoring case.
        /// </summary>
        public static bool IsMillionenshowBoard =>
            Tokens.TryGetValue("board_style", out var style) &&
            string.Equals(style, "millionenshow", StringComparison.OrdinalIgnoreCase);
    }
}
