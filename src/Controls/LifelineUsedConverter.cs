/*
 * Maps a lifeline's used flag to a visibility. True shows the bound element; anything else,
 * including a non-bool value, collapses it. Invert swaps both outcomes, and the conversion is
 * one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WerWirdMillionaer.Controls;

public sealed class LifelineUsedConverter : IValueConverter
{
    public bool Invert { get; set; } = false;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool used = value is bool b && b;
        if (Invert) used = !used;

        // true => sichtbar
        return used ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
