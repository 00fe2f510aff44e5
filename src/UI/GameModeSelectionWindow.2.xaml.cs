/*
 * Lets the user choose a game mode, but only after an update check succeeds. The mode cards start
 * disabled. On load, UpdatePanel runs its check, or a success is simulated when a debugger is
 * attached. A failed check closes the dialog with DialogResult false. A successful check enables
 * only the cards that ClientBootstrapContext allows. Picking a card stores SelectedMode and closes
 * with DialogResult true.
 */
using System.Windows;
using System.Windows.Input;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    public partial class GameModeSelectionWindow : Window
    {
        /// <summary>
        /// Set on the first successful check and never cleared; during a recheck the cards are
        /// disabled instead.
        /// </summary>
        private bool _updatePassed;

        public GameMode SelectedMode { get; private set; }

        public GameModeSelectionWindow()
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            ShellWindowLayout.Configure(this, Header);
            var displayTag = AppVersionInfo.GetDisplayTag();
            Title = LoginGreetingText.FormatWindowTitle(displayTag);
            VersionText.Text = displayTag;
            // Cards stay disabled until the update check reports back.
            SetModeCardsEnabled(false);
            Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            ShellWindowLayout.RefreshSizeToContentHeight(this);
            // With a debugger attached, the panel is hidden and the completion handler is called
            // directly with a success result, so mode selection works without a network check.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                UpdatePanel.Visibility = Visibility.Collapsed;
                UpdatePanel_CheckCompleted(
                    this,
                    new UpdateCheckCompletedEventArgs
                    {
                        Success = true,
                        InstalledTag = AppVersionInfo.GetDisplayTag(),
                        StatusMessage = "Debugger – Update übersprungen",
                    });
                return;
            }

            UpdatePanel.BeginCheck();
        }

        private void UpdatePanel_CheckCompleted(object? sender, UpdateCheckCompletedEventArgs e)
        {
            // A failed check closes the window with false, so the caller sees the same result as a
            // cancel.
            if (!e.Success)
            {
                DialogResult = false;
                Close();
                return;
            }

            _updatePassed = true;
            VersionText.Text = e.InstalledTag;
            UpdateStatusText.Text = " · Alles aktuell";
            RecheckLink.Visibility = Visibility.Visible;
            SetModeCardsEnabled(true);
            ShellWindowLayout.RefreshSizeToContentHeight(this);
        }

        /// <summary>
        /// A recheck is offered only after one check has passed. It disables the cards again until
        /// UpdatePanel reports back through the same completion handler.
        /// </summary>
        private void RecheckLink_Click(object sender, MouseButtonEventArgs e)
        {
            if (!_updatePassed)
                return;

            UiClickHelper.TryPlay();
            SetModeCardsEnabled(false);
            UpdateStatusText.Text = " · Updates prüfen …";
            RecheckLink.Visibility = Visibility.Collapsed;
            UpdatePanel.BeginCheck();
        }

        /// <summary>
        /// A card is enabled only when both the update check allows it and the bootstrap context
        /// permits that mode key. A card that is off is dimmed to 0.45 opacity.
        /// </summary>
        private void SetModeCardsEnabled(bool enabled)
        {
            var single = enabled && ClientBootstrapContext.IsModeAllowed("single_player");
            var multi = enabled && ClientBootstrapContext.IsModeAllowed("multi_player");
            var remote = enabled && ClientBootstrapContext.IsModeAllowed("remote_candidate");

            SinglePlayerCard.IsEnabled = single;
            MultiPlayerCard.IsEnabled = multi;
            RemoteCandidateCard.IsEnabled = remote;

            SinglePlayerCard.Opacity = single ? 1.0 : 0.45;
            MultiPlayerCard.Opacity = multi ? 1.0 : 0.45;
            RemoteCandidateCard.Opacity = remote ? 1.0 : 0.45;
        }

        /// <summary>
        /// Each mode handler ignores clicks before the first successful check, then plays the click
        /// sound, records the mode and closes with true.
        /// </summary>
        private void SinglePlayer_Click(object sender, RoutedEventArgs e)
        {
            if (!_updatePassed)
                return;
            UiClickHelper.TryPlay();
            SelectedMode = GameMode.SinglePlayer;
            DialogResult = true;
            Close();
        }

        private void MultiPlayer_Click(object sender, RoutedEventArgs e)
        {
            if (!_updatePassed)
                return;
            UiClickHelper.TryPlay();
            SelectedMode = GameMode.MultiPlayer;
            DialogResult = true;
            Close();
        }

        private void RemoteCandidate_Click(object sender, RoutedEventArgs e)
        {
            if (!_updatePassed)
                return;
            UiClickHelper.TryPlay();
            SelectedMode = GameMode.RemoteCandidate;
            DialogResult = true;
            Close();
        }
    }
}
