using System;
using System.Globalization;
using System.Windows.Data;

namespace WerWirdMillionaer.Controls
{
    /// <summary>
    /// Stellt Geldbetrag (int/long/decimal/string) + Währungssymbol (string) zu einem String zusammen:
    /// Format: {Symbol} {Betrag mit Tausendertrennzeichen}
    /// Default-Symbol: € (wenn Symbol leer/null)
    /// Binding-Erwartung: Values[0] = Betrag, Values[1] = Symbol
    /// </summary>
    public sealed class MoneyWithSymbolConverter : IMultiValueConverter
    {
        // Gruppierungszeichen: .
        private static readonly CultureInfo KipCulture = CultureInfo.GetCultureInfo("de-DE");

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // --- Eingänge
            var amountObj = values != null && values.Length > 0 ? values[0] : null;
            var symbolObj = values != null && values.Length > 1 ? values[1] : null;

            // --- Symbol prüfen/Default
            string symbol = symbolObj as string;
            if (string.IsNullOrWhiteSpace(symbol))
                symbol = "€";
            else
                symbol = symbol.Trim();

            // --- Amount in long konvertieren
            long amount = 0;
            switch (amountObj)
            {
                case int i: amount = i; break;
                case long l: amount = l; break;
                case decimal d: amount = (long)Math.Round(d, MidpointRounding.AwayFromZero); break;
                case string s:
                    if (long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                        amount = parsed;
                    break;
                default:
                    amount = 0;
                    break;
            }

            // --- Betrag mit Tausendertrennzeichen formatieren
            string amountStr = amount.ToString("N0", KipCulture);

            // --- Ausgabe: "{Symbol} {Betrag}"
            return $"{symbol} {amountStr}";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
