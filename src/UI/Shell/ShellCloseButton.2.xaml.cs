/*
 * Close control that plays the click sound on a left click and closes its host window through
 * ShellWindowChrome.CloseWindow, using the same hover opacity as the back button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WerWirdMillionaer.UI.Shell
{
    public partial class ShellCloseButton : UserControl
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
                return;

            UI.UiClickHelper.TryPlay();
            Window? window = Window.GetWindow(this);
            // Outside a window nothing is closed, but the click is still marked handled.
            if (window != null)
                ShellWindowChrome.CloseWindow(window);
            e.Handled = true;
        }
    }
}
