/*
 * Modal dialog that asks before quitting, and returns true from Show only when the confirm button
 * set DialogResult to true. While it is open, every key except Return/Enter and Escape is
 * swallowed. Once loaded it activates itself and flashes the taskbar entry of a target window
 * twice: the owner if one was given, otherwise the application's main window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WerWirdMillionaer.Utils;
using WerWirdMillionaer.UI.Shell;

namespace WerWirdMillionaer.UI
{
    public partial class ExitConfirmWindow : Window
    {
        /// <summary>
        /// Window whose taskbar entry is flashed; when null, OnLoaded skips both flashes.
        /// </summary>
        private Window? _flashTarget;

        public ExitConfirmWindow()
            : this(null)
        {
        }

        /// <summary>
        /// The key handler and Loaded handler are attached here, so they apply for the dialog's
        /// whole lifetime.
        /// </summary>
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
            WindowFocusHelper.Activate(this);
            if (_flashTarget != null)
                WindowFocusHelper.FlashTaskbar(_flashTarget);

            // Second flash after window is fully visible
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at ApplicationIdle, so this second flash runs only after pending layout
                // and rendering work is done.
                if (_flashTarget != null)
                    WindowFocusHelper.FlashTaskbar(_flashTarget);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key.Return and Key.Enter are the same WPF enum value; these keys and Escape stay
            // unhandled, and every other key is marked handled so no other element receives it.
            if (e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.Escape)
                return;
            e.Handled = true;
        }

        /// <summary>
        /// With no owner, the flash target falls back to the main window and the dialog is centred
        /// on the screen instead of over the owner.
        /// </summary>
        public static bool Show(Window? owner)
        {
            var flashTarget = owner ?? Application.Current?.MainWindow;
            var dlg = new ExitConfirmWindow(flashTarget);
            if (owner != null)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // ShowDialog returns bool?, and closing via the title bar gives null, which counts as
            // false like Cancel.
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
