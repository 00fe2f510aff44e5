/*
 * A left press calls UiClickHelper.TryPlay and hands the containing window to
 * ShellWindowChrome.CloseWindow; hovering lifts the opacity from 0.88 to 1.0.
 */
using System.Windows;
using System.Windows.Input;

namespace WerWirdMillionaer.UI.Shell;

public partial class ShellCloseButton
{
    public ShellCloseButton()
    {
        InitializeComponent();

        MouseEnter += (_, _) => Opacity = 1.0;
        MouseLeave += (_, _) => Opacity = 0.88;
    }

    private void OnCloseClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        UiClickHelper.TryPlay();
        var window = Window.GetWindow(this);
        // With no containing window nothing is closed, but the press is still marked handled.
        if (window is not null)
        {
            ShellWindowChrome.CloseWindow(window);
        }

        e.Handled = true;
    }
}
