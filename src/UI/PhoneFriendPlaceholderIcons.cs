/*
 * Picks one of three placeholder images for a phone contact, clamping the index so -1 maps to the
 * first and 5 to the third. It searches the given element's resources before the application's and
 * returns null if neither has an image.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace WerWirdMillionaer.UI;

/// <summary>Standard-Telefonkontakt-Platzhalter aus den Ressourcen.</summary>
public static class PhoneFriendPlaceholderIcons
{
    private static readonly string[] ResourceKeys =
    {
        "Icon_PHONE_FRIEND_1",
        "Icon_PHONE_FRIEND_2",
        "Icon_PHONE_FRIEND_3"
    };

    public static ImageSource? GetPlaceholder(int index, FrameworkElement? context = null)
    {
        var i = Math.Clamp(index, 0, ResourceKeys.Length - 1);
        var key = ResourceKeys[i];
        if (context?.TryFindResource(key) is ImageSource fromContext)
        {
            return fromContext;
        }

        return Application.Current?.TryFindResource(key) as ImageSource;
    }
}
