/*
 * Start window that runs an update check before any game mode can be picked, then closes with the
 * picked mode. Mode cards start disabled. A successful check sets _updatePassed, shows the recheck
 * link and enables only the cards for modes the licensing context allows. A failed check closes
 * the window with DialogResult false. With a debugger attached, the check is skipped by passing a
 * made-up successful result into the same completion handler. Each card click stores SelectedMode
 * and closes with DialogResult true.
 */
namespace WerWirdMillionaer.UI
{
    public partial class GameModeSelectionWindow : System.Windows.Window
    {
        /// <summary>
        /// Set only by a successful check and not cleared on recheck, so during a recheck only the
        /// disabled cards stop a mode from being picked.
        /// </summary>
        private bool _updatePassed;

        /// <summary>
        /// Holds the enum default until a card click sets it; read it only after the dialog
        /// returned true.
        /// </summary>
        public GameMode SelectedMode { get; private set; }

        public GameModeSelectionWindow()
        {
            InitializeComponent();
            Utils.AppIcon.ApplyTo(this);
            Shell.ShellWindowLayout.Configure(this, Header);
            var version = Utils.AppVersionInfo.GetDisplayTag();
            Title = LoginGreetingText.FormatWindowTitle(version);
            VersionText.Text = version;
            // Cards stay disabled until UpdatePanel_CheckCompleted reports success.
            SetModeCardsEnabled(false);
            Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Shell.ShellWindowLayout.RefreshSizeToContentHeight(this);
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // The panel is hidden and the handler is called directly with a success result, so
                // the same enable path runs as after a real check.
                UpdatePanel.Visibility = System.Windows.Visibility.Collapsed;
                UpdatePanel_CheckCompleted(
                    this,
                    new Shell.UpdateCheckCompletedEventArgs
                    {
                        Success = true,
                        InstalledTag = Utils.AppVersionInfo.GetDisplayTag(),
                        StatusMessage = ServerTexts.T("game_mode_selection_window_debugger_update_ubersprungen")
                    });
                return;
            }

            UpdatePanel.BeginCheck();
        }

        private void UpdatePanel_CheckCompleted(object sender, Shell.UpdateCheckCompletedEventArgs e)
        {
            // A failed check ends the window with DialogResult false, so the caller gets false
            // from ShowDialog and no mode is selected.
            if (!e.Success)
            {
                DialogResult = false;
                Close();
                return;
            }

            _updatePassed = true;
            // The version label switches from the build tag to the installed tag reported by the
            // check.
            VersionText.Text = e.InstalledTag;
            UpdateStatusText.Text = ServerTexts.T("game_mode_selection_window_alles_aktuell");
            RecheckLink.Visibility = System.Windows.Visibility.Visible;
            SetModeCardsEnabled(true);
            // Refreshed again because the status text and the now-visible recheck link change the
            // content height.
            Shell.ShellWindowLayout.RefreshSizeToContentHeight(this);
        }

        private void RecheckLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The link only appears after a pass, but the guard also ignores clicks arriving
            // before that.
            if (!_updatePassed)
                return;
            UiClickHelper.TryPlay();
            // Cards are disabled for the duration of the recheck and re-enabled only by the next
            // successful completion.
            SetModeCardsEnabled(false);
            UpdateStatusText.Text = ServerTexts.T("game_mode_selection_window_updates_prufen");
            RecheckLink.Visibility = System.Windows.Visibility.Collapsed;
            UpdatePanel.BeginCheck();
        }

        private void SetModeCardsEnabled(bool enabled)
        {
            // A card is enabled only if enabled is true and its mode key is allowed; e.g. with
            // only "single_player" allowed, SetModeCardsEnabled(true) leaves the other two cards
            // disabled at opacity 0.45.
            var singleOk = enabled && Licensing.ClientBootstrapContext.IsModeAllowed("single_player");
            var multiOk = enabled && Licensing.ClientBootstrapContext.IsModeAllowed("multi_player");
            var remoteOk = enabled && Licensing.ClientBootstrapContext.IsModeAllowed("remote_candidate");

            SinglePlayerCard.IsEnabled = singleOk;
            MultiPlayerCard.IsEnabled = multiOk;
            RemoteCandidateCard.IsEnabled = remoteOk;
            SinglePlayerCard.Opacity = singleOk ? 1 : 0.45;
            MultiPlayerCard.Opacity = multiOk ? 1 : 0.45;
            RemoteCandidateCard.Opacity = remoteOk ? 1 : 0.45;
        }

        /// <summary>
        /// The guard, click sound, mode assignment and close with true are repeated in each of the
        /// three card handlers.
        /// </summary>
        private void SinglePlayer_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_updatePassed) return;
            UiClickHelper.TryPlay();
            SelectedMode = GameMode.SinglePlayer;
            DialogResult = true;
            Close();
        }

        private void MultiPlayer_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_updatePassed) return;
            UiClickHelper.TryPlay();
            SelectedMode = GameMode.MultiPlayer;
            DialogResult = true;
            Close();
        }

        private void RemoteCandidate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_updatePassed) return;
            UiClickHelper.TryPlay();
            SelectedMode = GameMode.RemoteCandidate;
            DialogResult = true;
            Close();
        }
    }
}
