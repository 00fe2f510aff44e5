using System.Windows;
using System.Windows.Media;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Platzhalter-Icons für den Telefon-Freund. Sie werden über feste
    /// Ressourcenschlüssel zuerst am übergebenen Element und sonst in der
    /// Anwendung gesucht.
    /// </summary>
    public static class PhoneFriendPlaceholderIcons
    {
        private static readonly string[] ResourceKeys =
        {
            "Icon_PHONE_FRIEND_1",
            "Icon_PHONE_FRIEND_2",
            "Icon_PHONE_FRIEND_3",
        };

        public static ImageSource? GetPlaceholder(int index, FrameworkElement? context = null)
        {
            var safeIndex = System.Math.Clamp(index, 0, ResourceKeys.Length - 1);
            var resourceKey = ResourceKeys[safeIndex];

            if (context?.TryFindResource(resourceKey) is ImageSource localResource)
            {
                return localResource;
            }

            return Application.Current?.TryFindResource(resourceKey) as ImageSource;
        }
    }
}
