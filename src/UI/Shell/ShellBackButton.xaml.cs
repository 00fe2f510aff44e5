/*
 * A left press on the arrow calls UiClickHelper.TryPlay and raises a bubbling BackClick routed
 * event for an ancestor to handle. Hovering lifts the opacity from 0.88 to 1.0.
 */
using System.Windows;
using System.Windows.Input;

namespace WerWirdMillionaer.UI.Shell;

public partial class ShellBackButton
{
    public static readonly RoutedEvent BackClickEvent =
        EventManager.RegisterRoutedEvent(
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
        // 0.88 matches the resting opacity set in the XAML.
        MouseLeave += (_, _) => Opacity = 0.88;
    }

    private void OnBackClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        UiClickHelper.TryPlay();
        RaiseEvent(new RoutedEventArgs(BackClickEvent, this));
        // Handling the preview press stops the normal mouse-down for this click from reaching
        // other handlers.
        e.Handled = true;
    }
}
