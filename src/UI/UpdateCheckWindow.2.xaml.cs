/*
 * Dialog that starts an update check once it has loaded and closes itself with the panel's success
 * flag as DialogResult.
 */
using System.Windows;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    public partial class UpdateCheckWindow : Window
    {
        public UpdateCheckWindow()
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            ShellWindowLayout.Configure(this, Header);
            Title = "Wer wird Millionär 2026 Edition";
            UpdatePanel.CheckCompleted += OnCheckCompleted;

            // The check starts only after the window has loaded, not in the constructor.
            Loaded += (_, _) => UpdatePanel.BeginCheck();
        }

        private void OnCheckCompleted(object sender, UpdateCheckCompletedEventArgs e)
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog;
            // otherwise WPF throws InvalidOperationException.
            DialogResult = e.Success;
            Close();
        }
    }
}
