/*
 * Turns a lifeline code from a binding into a short label. The code is trimmed and upper-cased,
 * several spellings map to one label, and any other code is cut to six characters, so
 * "DOUBLE_CHANCE" becomes "DOUBLE"; the conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WerWirdMillionaer.Controls;

public sealed class LifelineCodeToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var code = (value as string ?? "").Trim().ToUpperInvariant();

        return code switch
        {
            "FIFTYFIFTY" or "FIFTY_FIFTY" or "5050" or "50:50" => "50:50",
            "AUDIENCE" or "PUBLIKUM" => "PUB",
            "PHONE" or "TELEFON" => "TEL",
            "WECHSEL" or "SWITCH" or "CHANGE" => "SW",
            "LIVE_AUDIENCE" => "PUB2",

            // Default: kurze, stabile Kennung
            _ => code.Length <= 6 ? code : code[..6]
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
