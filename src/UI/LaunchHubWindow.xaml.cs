/*
 * Shows a start window where the user picks one of three game modes and closes it with that
 * choice. The constructor sets the icon, layout, a title and version text built from the same
 * version tag, and a welcome line from the bootstrap display name. It then enables each mode card
 * only when the bootstrap context allows that mode. Clicking an enabled card stores the mode in
 * SelectedMode and sets DialogResult, so the caller reads SelectedMode after ShowDialog returns
 * true.
 */
using System.Windows;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

/// <summary>Startmenü: Modus auswählen; Länder einheitlich im nächsten Dialog (SelectContentPackageWindow).</summary>
public partial class LaunchHubWindow : Window
{
    /// <summary>
    /// Keeps its default value until an enabled card is clicked, so it is only meaningful after the
    /// dialog returned true.
    /// </summary>
    public GameMode SelectedMode { get; private set; }

    public LaunchHubWindow()
    {
        InitializeComponent();
        AppIcon.ApplyTo(this);
        ShellWindowLayout.Configure(this, Header);

        var versionTag = AppVersionInfo.GetDisplayTag();
        Title = LoginGreetingText.FormatWindowTitle(versionTag);
        VersionText.Text = versionTag;

        ApplyServerBootstrapUi();
        SetModeCardsEnabled(enabled: true);

        Loaded += OnLaunchHubLoaded;
    }

    private void OnLaunchHubLoaded(object sender, RoutedEventArgs e)
    {
        ShellWindowLayout.RefreshSizeToContentHeight(this);
    }

    private void ApplyServerBootstrapUi()
    {
        var displayName = ClientBootstrapContext.DisplayName;
        WelcomeText.Text = LoginGreetingText.BuildHubWelcome(displayName);
        ServerInfoText.Text = "Wähle deinen Spielmodus – danach Land und Spielpaket.";
    }

    private void SetModeCardsEnabled(bool enabled)
    {
        // A card is active only when enabled is true and the bootstrap context allows its mode
        // string, so passing false disables all three cards; disabled cards are also dimmed to
        // 0.45 opacity.
        var spAllowed = enabled && ClientBootstrapContext.IsModeAllowed("single_player");
        var mpAllowed = enabled && ClientBootstrapContext.IsModeAllowed("multi_player");
        var remoteAllowed = enabled && ClientBootstrapContext.IsModeAllowed("remote_candidate");

        SinglePlayerCard.IsEnabled = spAllowed;
        MultiPlayerCard.IsEnabled = mpAllowed;
        RemoteCandidateCard.IsEnabled = remoteAllowed;
        SinglePlayerCard.Opacity = spAllowed ? 1.0 : 0.45;
        MultiPlayerCard.Opacity = mpAllowed ? 1.0 : 0.45;
        RemoteCandidateCard.Opacity = remoteAllowed ? 1.0 : 0.45;
    }

    private void SinglePlayer_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the enabled check so a click that still reaches this handler leaves SelectedMode
        // and DialogResult unchanged.
        if (!SinglePlayerCard.IsEnabled)
            return;

        SelectedMode = GameMode.SinglePlayer;
        e.Handled = true;
        UiClickHelper.TryPlay();
        // Closes the window when it was opened with ShowDialog, which then returns true.
        DialogResult = true;
    }

    private void MultiPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (!MultiPlayerCard.IsEnabled)
            return;

        SelectedMode = GameMode.MultiPlayer;
        e.Handled = true;
        UiClickHelper.TryPlay();
        DialogResult = true;
    }

    private void RemoteCandidate_Click(object sender, RoutedEventArgs e)
    {
        if (!RemoteCandidateCard.IsEnabled)
            return;

        SelectedMode = GameMode.RemoteCandidate;
        e.Handled = true;
        UiClickHelper.TryPlay();
        DialogResult = true;
    }
}
