/*
 * Clickable back control that plays the UI click sound and raises a bubbling BackClick routed
 * event, so any ancestor can handle the navigation. Hovering raises opacity to full, and leaving
 * drops it to 0.88.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WerWirdMillionaer.UI;

namespace WerWirdMillionaer.UI.Shell
{
    public partial class ShellBackButton : UserControl
    {
        public static readonly RoutedEvent BackClickEvent = EventManager.RegisterRoutedEvent(
            nameof(BackClick),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(ShellBackButton));

        public event RoutedEventHandler BackClick
        {
            add => AddHandler(BackClickEvent, value);
            remove => RemoveHandler(BackClickEvent, value);
        }

        public ShellBackButton()
        {
            InitializeComponent();
            MouseEnter += (_, _) => Opacity = 1.0;
            MouseLeave += (_, _) => Opacity = 0.88;
        }

        private void OnBackClick(object sender, MouseButtonEventArgs e)
        {
            // Only the left button triggers the action. Marking the mouse event handled stops it
            // from bubbling further after BackClick has been raised.
            if (e.ChangedButton != MouseButton.Left)
                return;

            UiClickHelper.TryPlay();
            RaiseEvent(new RoutedEventArgs(BackClickEvent, this));
            e.Handled = true;
        }
    }
}
