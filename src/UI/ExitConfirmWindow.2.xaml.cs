/*
 * Modal exit confirmation. Show picks an owner or the main window as the taskbar flash target,
 * centers the dialog and returns true only when Confirm sets DialogResult to true. On load the
 * dialog activates itself and flashes the target twice. Every key except Enter, Return and Escape
 * is swallowed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.UI;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Dark-% exit dialog. Optional <paramref name="flashTarget"/> is the window that lost focus
    /// (e.g. Moderator) so its taskbar button flashes instead of this dialog.
    /// </summary>
    public partial class ExitConfirmWindow : Window
    {
        /// <summary>
        /// Window whose taskbar button is flashed; it is null when the dialog is built without one.
        /// </summary>
        private Window? _flashTarget;

        public ExitConfirmWindow() : this(null)
        {
        }

        public ExitConfirmWindow(Window? flashTarget = null)
        {
            _flashTarget = flashTarget;
            InitializeComponent();
            AppIcon.ApplyTo(this);
            ShellWindowLayout.Configure(this, Header);

            PreviewKeyDown += OnPreviewKeyDown;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Brings the dialog forward first, then flashes the target window.
            WindowFocusHelper.Activate(this);

            if (_flashTarget != null)
                WindowFocusHelper.FlashTaskbar(_flashTarget);

            // Flashes again at ApplicationIdle priority, after the queued dispatcher work,
            // including activation, has run.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (_flashTarget != null)
                    WindowFocusHelper.FlashTaskbar(_flashTarget);
            }), DispatcherPriority.ApplicationIdle);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // These keys pass on for the window's own handling; in WPF, Key.Return and Key.Enter
            // are the same value.
            if (e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.Escape)
                return;
            e.Handled = true;
        }

        public static bool Show(Window? owner)
        {
            // Without an owner the main window still gets the flash, but the dialog is unowned and
            // centered on screen.
            var flashTarget = owner ?? Application.Current?.MainWindow;
            var dlg = new ExitConfirmWindow(flashTarget);
            if (owner != null)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // ShowDialog returns bool?, so closing without Confirm (false or null) yields false.
            return dlg.ShowDialog() == true;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
