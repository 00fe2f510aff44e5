/*
 * Parses answer timestamps and formats elapsed times for the fastest-finger round as plain seconds
 * with German decimal commas. Parsing tries German patterns first, then an offset-aware invariant
 * parse, then looser invariant and German parses. The first format that fits decides the result.
 */
using System;
using System.Globalization;
using System.Linq;

namespace WerWirdMillionaer
{
    /// <summary>
    /// Format fuer die Auswahlrunde: Antwortzeit ohne Minutenanzeige.
    /// Intern in Sekunden.
    /// </summary>
    internal static class FastestFingerTimeFormatter
    {
        private static readonly CultureInfo DeCulture = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// Collects the German full and short date-time patterns and the short date pattern for
        /// exact matching of day.month.year strings.
        /// </summary>
        private static readonly string[] DePatterns = DeCulture.DateTimeFormat.GetAllDateTimePatterns('G')
            .Concat(DeCulture.DateTimeFormat.GetAllDateTimePatterns('g'))
            .Concat(DeCulture.DateTimeFormat.GetAllDateTimePatterns('d'))
            .ToArray();

        /// <summary>
        /// Parst Zeitstempel (mit Offset in lokale Zeit umgerechnet, sonst ohne Kind) und Server-Strings.
        /// </summary>
        public static bool TryParseTimestamp(string value, out DateTime timestamp)
        {
            timestamp = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // German strings carry no zone, so the kind is set to Unspecified explicitly.
            if (DateTime.TryParseExact(value, DePatterns, DeCulture, DateTimeStyles.None, out var deExact))
            {
                timestamp = DateTime.SpecifyKind(deExact, DateTimeKind.Unspecified);
                return true;
            }

            // RoundtripKind honours an explicit offset or Z suffix, and the value is then
            // converted to the machine's local time.
            if (DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var offset))
            {
                timestamp = offset.LocalDateTime;
                return true;
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv))
            {
                timestamp = DateTime.SpecifyKind(inv, DateTimeKind.Unspecified);
                return true;
            }

            if (DateTime.TryParse(value, DeCulture, DateTimeStyles.None, out var de))
            {
                timestamp = DateTime.SpecifyKind(de, DateTimeKind.Unspecified);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Negative durations clamp to zero and three decimals are kept, e.g. 2.3456 gives "2,346
        /// s" and -1 gives "0,000 s".
        /// </summary>
        public static string FormatElapsedSeconds(double seconds)
            => Math.Max(0, seconds).ToString("0.000", DeCulture) + " s";

        public static string FormatElapsed(DateTime baseline, DateTime submitted)
        {
            // The subtraction ignores DateTimeKind, so baseline and submitted must share one time
            // basis. A submission before the baseline shows "0,000 s".
            var delta = submitted - baseline;
            return FormatElapsedSeconds(delta.TotalSeconds);
        }

        /// <summary>Moderator-/Bildschirm-Ergebnis (lokale Auswahlzeit).</summary>
        public static string FormatSelectionTime(double seconds)
            => Math.Max(0, seconds).ToString("0.0", DeCulture) + " Sekunden";
    }
}
