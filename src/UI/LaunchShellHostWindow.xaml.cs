/*
 * Runs a three-step startup dialog: login, a mandatory update check, then a hub where the player
 * picks a game mode, and reports the outcome through Result and DialogResult. The start phase
 * given to the constructor decides where the Loaded handler enters this sequence. As soon as
 * license state is known, hub preparation (access token, play bootstrap, startup audio) starts as
 * a background task that runs alongside the update check. Both the post-update path and the
 * hub-return path await that task before the hub is shown. Typing in the email box drives a
 * debounced, cancellable server lookup that sets the greeting name and the registration notice.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;
using WerWirdMillionaer.UI.Shell;

namespace WerWirdMillionaer.UI;

/// <summary>
/// Startkonsole: Login → Update (mit laufendem Server-Check) → Spielmodus.
/// Job läuft im Hintergrund; Ergebnis wird hier entgegengenommen.
/// </summary>
public partial class LaunchShellHostWindow : Window
{
    /// <summary>
    /// Shown by the constructor and again by ShowLoginPhase; the update phase replaces it with
    /// UpdatePhaseHint.
    /// </summary>
    private const string LoginAccessHintCombined =
        "Melde dich mit deinen Website-Zugangsdaten an. · Zur Aktivierung ist eine Internetverbindung erforderlich.";

    private const string UpdatePhaseHint =
        "Wähle den Update-Kanal und starte die Pflichtprüfung vor dem Spielstart.";

    private readonly LicenseService _licenseService;
    private readonly LaunchShellStartPhase _startPhase;
    /// <summary>
    /// Debounce timer for the email lookup; each keystroke restarts it, so a lookup runs only after
    /// typing pauses.
    /// </summary>
    private readonly DispatcherTimer _emailHintTimer;
    /// <summary>
    /// Belongs to the newest greeting lookup; starting another lookup cancels it, so a slow older
    /// reply cannot overwrite a newer one.
    /// </summary>
    private CancellationTokenSource? _hintCts;
    /// <summary>
    /// Set and cleared only through SetBusy; Activate_Click returns early while it is true, which
    /// stops a second login during a double click.
    /// </summary>
    private bool _isActivating;
    /// <summary>
    /// One-shot latch: once set, later ShowUpdatePhase calls do nothing, so the update check and
    /// hub prep start at most once from that path.
    /// </summary>
    private bool _updateStarted;
    /// <summary>
    /// Music session id obtained from App; 0 means no session has been started in this window yet.
    /// </summary>
    private int _shellHubMusicSession;
    /// <summary>
    /// Shared between StartHubPrepInBackground, which creates it, and WaitForHubPrepAsync, which
    /// awaits it.
    /// </summary>
    private Task? _hubPrepTask;
    /// <summary>
    /// Written by the prep task and read after awaiting it; volatile because the flag is shared
    /// across async continuations.
    /// </summary>
    private volatile bool _hubPrepFailed;
    private string? _cachedDisplayName;
    private string? _cachedRegistrationStatus;

    public LicenseState? ActiveLicenseState { get; private set; }
    /// <summary>
    /// Defaults to Cancelled, so any close that does not go through CompleteWithMode reports
    /// cancellation.
    /// </summary>
    public LaunchShellResult Result { get; private set; } = LaunchShellResult.Cancelled();

    public LaunchShellHostWindow(
        LicenseService licenseService,
        LicenseState? initialLicenseState,
        LaunchShellStartPhase startPhase,
        string? loginEmail = null,
        string? loginDisplayName = null)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _startPhase = startPhase;
        ActiveLicenseState = initialLicenseState;

        InitializeComponent();
        AppIcon.ApplyTo(this);
        ShellWindowLayout.Configure(this, HeaderBand);
        PasswordManagerLoginSupport.ConfigureLoginForm(this, LoginPanel, EmailBox, PasswordBox, ActivateButton);
        var tag = AppVersionInfo.GetDisplayTag();
        Title = LoginGreetingText.FormatWindowTitle(tag);
        VersionText.Text = tag;
        // An explicit loginDisplayName takes precedence over the name stored in the initial
        // license state.
        _cachedDisplayName = loginDisplayName ?? initialLicenseState?.DisplayName;
        LoginAccessHintText.Text = LoginAccessHintCombined;

        // Setting the text here does not start a lookup because the TextChanged handler is
        // attached later; OnWindowLoaded triggers the lookup for a prefilled address instead.
        if (!string.IsNullOrWhiteSpace(loginEmail))
            EmailBox.Text = loginEmail.Trim();

        _emailHintTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _emailHintTimer.Tick += OnEmailHintTimerTick;
        EmailBox.TextChanged += (_, _) => ScheduleEmailHintLookup();

        UpdatePanel.CheckCompleted += OnUpdateCheckCompleted;
        UpdatePanel.UpdateProgressStarted += OnUpdateProgressStarted;
        Loaded += OnWindowLoaded;
        // Detaches the two UpdatePanel handlers when the window closes.
        Closed += (_, _) =>
        {
            UpdatePanel.CheckCompleted -= OnUpdateCheckCompleted;
            UpdatePanel.UpdateProgressStarted -= OnUpdateProgressStarted;
        };
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        ShellEntranceAnimator.FadeSlideIn(ContentHost, offsetY: 14);

        switch (_startPhase)
        {
            case LaunchShellStartPhase.LoginThenUpdate:
                ShowLoginPhase(animate: true);
                // A prefilled email skips the 450 ms debounce and is looked up at once.
                if (!string.IsNullOrWhiteSpace(EmailBox.Text))
                    ScheduleEmailHintLookup(immediate: true);
                break;
            case LaunchShellStartPhase.UpdateOnly:
                ShowUpdatePhase(immediate: true);
                break;
            case LaunchShellStartPhase.HubOnly:
                // Hub return opens its music session up front; `?? 0` keeps the "no session"
                // marker when Application.Current is not App.
                _shellHubMusicSession = (Application.Current as App)?.BeginShellHubMusicSession() ?? 0;
                EnsureShellLicenseContext();
                StartHubPrepInBackground();
                // Fire-and-forget: the hub appears only after the prep started on the previous
                // line finishes.
                _ = ShowHubWithBootstrapAsync();
                break;
        }
    }

    private void ShowLoginPhase(bool animate)
    {
        LoginPanel.Visibility = Visibility.Visible;
        UpdatePanel.Visibility = Visibility.Collapsed;
        HubPanel.Visibility = Visibility.Collapsed;

        ConfigureWelcomeHeader(LoginAccessHintCombined, animate);

        PasswordManagerLoginSupport.NotifyLoginFormDisplayed(LoginPanel, EmailBox);
    }

    private void ShowUpdatePhase(bool immediate)
    {
        // Repeat calls, for example a second login success, are ignored.
        if (_updateStarted)
            return;

        _updateStarted = true;
        LoginPanel.Visibility = Visibility.Collapsed;
        HubPanel.Visibility = Visibility.Collapsed;
        UpdatePanel.Visibility = Visibility.Visible;
        // Pulls the freshly logged-in name into the cache before the header is rebuilt.
        SyncCachedDisplayNameFromLicense();
        _cachedRegistrationStatus = null;
        ConfigureWelcomeHeader(UpdatePhaseHint, immediate);
        ShellEntranceAnimator.FadeSlideIn(UpdatePanel, offsetY: 8, durationMs: 340);

        // Musik wie im Hub: startet bereits im Update-Screen.
        (Application.Current as App)?.BeginStartupAudioBootstrap();

        EnsureShellLicenseContext();
        StartHubPrepInBackground();

        // The immediate path starts the check synchronously. Otherwise the call is queued at
        // Loaded dispatcher priority, so the newly shown panel is laid out first.
        if (immediate)
            UpdatePanel.BeginCheck();
        else
        {
            Dispatcher.BeginInvoke(
                UpdatePanel.BeginCheck,
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void SyncCachedDisplayNameFromLicense()
    {
        // A non-blank license name always wins. Otherwise the cached name is kept and is filled
        // from the license only when the cache is null.
        if (!string.IsNullOrWhiteSpace(ActiveLicenseState?.DisplayName))
            _cachedDisplayName = ActiveLicenseState.DisplayName;
        else
            _cachedDisplayName ??= ActiveLicenseState?.DisplayName;
    }

    private void ConfigureWelcomeHeader(string hintText, bool animate)
    {
        LoginWelcomePanel.Visibility = Visibility.Visible;
        Header.Visibility = Visibility.Collapsed;
        PhaseLabel.Visibility = Visibility.Collapsed;
        HeadlineText.Visibility = Visibility.Collapsed;
        SubtitleText.Visibility = Visibility.Collapsed;

        GreetingText.Visibility = Visibility.Visible;
        LoginAccessHintText.Text = hintText;

        ApplyStaticBrandHeader(animate);
    }

    private void ApplyStaticBrandHeader(bool animate)
    {
        LoginGreetingText.ApplyStaticBrandHeader(GreetingText, EditionLabelText);

        // Without animation, opacity is forced to 1 so a header faded in an earlier phase is fully
        // visible.
        if (!animate)
        {
            LoginWelcomeHeaderRow.Opacity = 1;
            return;
        }

        // Set to 0 first so the fade starts from invisible instead of flashing.
        LoginWelcomeHeaderRow.Opacity = 0;
        ShellEntranceAnimator.FadeSlideIn(LoginWelcomeHeaderRow, offsetY: 6, durationMs: 320);
    }

    private void EnsureShellLicenseContext()
    {
        LicenseAccessContext.TryApplyFromState(ActiveLicenseState);
    }

    /// <summary>Startet Access-Token + Bootstrap parallel zur Update-Prüfung.</summary>
    private void StartHubPrepInBackground()
    {
        // A running prep is never restarted, so calls from ActivateAsync and then ShowUpdatePhase
        // share one task. A completed task, whether it succeeded or failed, is replaced by a new
        // run.
        if (_hubPrepTask is { IsCompleted: false })
            return;

        // Reset before the new run so a failure from an earlier attempt does not block the hub.
        _hubPrepFailed = false;
        _hubPrepTask = PrepareHubTransitionAsync();
    }

    /// <summary>
    /// Steps run in order: license context, then a valid access token, then the play bootstrap,
    /// then startup audio. ConfigureAwait(true) keeps each continuation on the UI thread.
    /// </summary>
    private async Task PrepareHubTransitionAsync()
    {
        try
        {
            EnsureShellLicenseContext();
            await LicenseAccessContext.EnsureValidTokenAsync().ConfigureAwait(true);
            if (!await EnsureBootstrapBeforeHubAsync().ConfigureAwait(true))
            {
                // A failed bootstrap marks the prep as failed without throwing, and audio
                // bootstrap is skipped.
                _hubPrepFailed = true;
                return;
            }

            if (Application.Current is App app)
                await app.EnsureStartupAudioBootstrapCompleteAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _hubPrepFailed = true;
            // Logging is wrapped separately so a logging error cannot escape the task after the
            // flag is set.
            try
            {
                Log.Warn("Hub-Vorbereitung fehlgeschlagen: {0}", ex.Message);
            }
            catch
            {
                /* Logging darf Hub-Vorbereitung nicht zum Absturz bringen */
            }
        }
    }

    /// <summary>
    /// Returns true only if prep did not fail and PlayContextService reports a playable bootstrap.
    /// If no prep was ever started, only the bootstrap check decides.
    /// </summary>
    private async Task<bool> WaitForHubPrepAsync()
    {
        if (_hubPrepTask != null)
            await _hubPrepTask.ConfigureAwait(true);

        return !_hubPrepFailed && PlayContextService.HasPlayableBootstrap();
    }

    private async Task ShowHubPhaseAsync()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        HubPanel.Visibility = Visibility.Visible;
        UpdatePanel.Visibility = Visibility.Collapsed;

        PhaseLabel.Text = "HAUPTMENÜ";
        LoginWelcomePanel.Visibility = Visibility.Collapsed;
        Header.Visibility = Visibility.Visible;
        PhaseLabel.Visibility = Visibility.Visible;
        GreetingText.Visibility = Visibility.Collapsed;
        HeadlineText.Visibility = Visibility.Visible;
        SubtitleText.Visibility = Visibility.Visible;
        SyncCachedDisplayNameFromLicense();
        // Falls back to the bootstrap's display name when no name is cached.
        HeadlineText.Text = LoginGreetingText.BuildHubWelcome(_cachedDisplayName ?? ClientBootstrapContext.DisplayName);
        SubtitleText.Text = "Wähle deinen Spielmodus – danach Land und Spielpaket.";

        // Passes true; each card is still disabled unless the bootstrap allows its mode.
        SetModeCardsEnabled(true);

        ShellEntranceAnimator.FadeSlideIn(HubPanel, offsetY: 8, durationMs: 340);
        MenuMusicToggle.BindMusicSession(_shellHubMusicSession);
        // Binding must precede refresh so the toggle reflects the session started for this hub.
        await MenuMusicToggle.RefreshAsync().ConfigureAwait(true);
    }

    private void OnUpdateProgressStarted(object? sender, EventArgs e)
        => ConfigureUpdateProgressHeader();

    /// <summary>
    /// Switches the welcome header to a progress header once UpdatePanel starts installing.
    /// </summary>
    private void ConfigureUpdateProgressHeader()
    {
        LoginWelcomePanel.Visibility = Visibility.Collapsed;
        Header.Visibility = Visibility.Visible;
        PhaseLabel.Visibility = Visibility.Visible;
        PhaseLabel.Text = "UPDATE";
        GreetingText.Visibility = Visibility.Collapsed;
        HeadlineText.Visibility = Visibility.Visible;
        HeadlineText.Text = "Software-Update";
        SubtitleText.Visibility = Visibility.Visible;
        SubtitleText.Text = "Bitte warten — der Fortschritt wird unten angezeigt.";
    }

    private async Task<bool> EnsureBootstrapBeforeHubAsync()
    {
        // Without license state there is nothing to bootstrap, so prep counts as failed.
        if (_licenseService == null || ActiveLicenseState == null)
            return false;

        var playReady = await PlayContextService.EnsureReadyAsync(ActiveLicenseState).ConfigureAwait(true);
        return playReady.Success;
    }

    private void OnUpdateCheckCompleted(object? sender, UpdateCheckCompletedEventArgs e)
    {
        // Fire-and-forget bridge from the event to the async handler.
        _ = OnUpdateCheckCompletedAsync(e.Success, e.InstalledTag);
    }

    private async Task OnUpdateCheckCompletedAsync(bool success, string? installedTag)
    {
        // A failed update check closes the dialog as cancelled without waiting for hub prep.
        if (!success)
        {
            Result = LaunchShellResult.Cancelled();
            DialogResult = false;
            Close();
            return;
        }

        // Hub prep may still be running here; it is awaited so the hub never opens without a
        // playable bootstrap.
        if (!await WaitForHubPrepAsync().ConfigureAwait(true))
        {
            MessageBox.Show(
                "Die Spielkonfiguration konnte nicht vom Server geladen werden.\n\n" +
                "Bitte starte das Spiel neu und melde dich erneut an.",
                "Anmeldung erforderlich",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Result = LaunchShellResult.Cancelled();
            DialogResult = false;
            Close();
            return;
        }

        // After an update a new music session is always started, unlike the hub-return path, which
        // checks for 0 first.
        if (Application.Current is App updateApp)
            _shellHubMusicSession = updateApp.BeginShellHubMusicSession();

        await ShowHubPhaseAsync().ConfigureAwait(true);
    }

    /// <summary>Hub-Rückkehr: zeigt den Hub, sobald das Spielpaket bereitsteht.</summary>
    private async Task ShowHubWithBootstrapAsync()
    {
        if (!await WaitForHubPrepAsync().ConfigureAwait(true))
        {
            MessageBox.Show(
                "Die Spielkonfiguration konnte nicht vom Server geladen werden.\n\n" +
                "Bitte starte das Spiel neu und melde dich erneut an.",
                "Anmeldung erforderlich",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Result = LaunchShellResult.Cancelled();
            DialogResult = false;
            Close();
            return;
        }

        // HubOnly normally opened a session in OnWindowLoaded already; this starts one only when
        // that produced 0.
        if (Application.Current is App nav && _shellHubMusicSession == 0)
            _shellHubMusicSession = nav.BeginShellHubMusicSession();

        await ShowHubPhaseAsync().ConfigureAwait(true);
    }

    private void ScheduleEmailHintLookup(bool immediate = false)
    {
        // Stopping before each start is what debounces the lookup. With keystrokes 200 ms apart
        // the timer keeps restarting, and the lookup fires 450 ms after the last one.
        _emailHintTimer.Stop();
        if (immediate)
        {
            _ = RefreshGreetingFromServerAsync();
            return;
        }

        _emailHintTimer.Start();
    }

    private void OnEmailHintTimerTick(object? sender, EventArgs e)
    {
        // Stopped so each scheduled lookup produces exactly one tick.
        _emailHintTimer.Stop();
        _ = RefreshGreetingFromServerAsync();
    }

    private async Task RefreshGreetingFromServerAsync()
    {
        // Cancels any older lookup before this one starts.
        _hintCts?.Cancel();
        _hintCts = new CancellationTokenSource();
        var token = _hintCts.Token;

        try
        {
            // The short delay lets a newer call cancel this one before any network request is
            // made.
            await Task.Delay(50, token).ConfigureAwait(true);
            var email = EmailBox.Text.Trim();
            // Text without '@' is not treated as an address; cached name and status are cleared
            // instead of querying the server.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                _cachedDisplayName = null;
                _cachedRegistrationStatus = null;
                ShowLoginStatus(string.Empty);
                return;
            }

            var hint = await LoginHintService.TryFetchAsync(email, token).ConfigureAwait(true);
            // Checked again because a newer lookup may have started while the fetch was running.
            if (token.IsCancellationRequested)
                return;

            if (hint == null || string.IsNullOrWhiteSpace(hint.DisplayName))
            {
                _cachedDisplayName = null;
                _cachedRegistrationStatus = null;
                ShowLoginStatus(string.Empty);
                return;
            }

            _cachedDisplayName = hint.DisplayName;
            _cachedRegistrationStatus = hint.RegistrationStatus;

            // Registrations still in review get an informational notice; every other hint clears
            // the status line.
            if (!hint.CanLogin
                && hint.RegistrationStatus is "pending_request" or "submitted")
            {
                ShowLoginStatus(
                    "Deine Registrierung wurde gefunden und wird noch geprüft. Du erhältst eine Willkommens-E-Mail, sobald deine Lizenz freigegeben ist.",
                    isError: false);
                return;
            }

            ShowLoginStatus(string.Empty);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private void ForgotCredentialsLink_Click(object sender, MouseButtonEventArgs e)
    {
        UiClickHelper.TryPlay();
        AccountRecoveryWindow.Show(this, EmailBox.Text);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second login while one is running.
        if (_isActivating)
            return;

        await ActivateAsync().ConfigureAwait(true);
    }

    private async Task ActivateAsync()
    {
        if (_licenseService == null)
            return;

        try
        {
            // Busy is set before validation, and the finally block clears it on every return path,
            // including the early ones.
            SetBusy(true);

            var email = EmailBox.Text.Trim();
            var password = PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                ShowLoginStatus("Bitte E-Mail und Passwort eingeben.", isError: true);
                return;
            }

            ShowLoginStatus("Anmeldung läuft …", isError: false);
            var result = await _licenseService.LoginAsync(email, password);

            if (!result.IsAllowed)
            {
                ShowLoginStatus(result.Message, isError: true);
                MessageBox.Show(result.Message, "Anmeldung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Accounts flagged for a password change cannot proceed unless the change dialog
            // reports success.
            if (result.MustChangePassword)
            {
                var changed = PasswordChangeWindow.ShowDialog(this, _licenseService, email, password);
                if (!changed)
                {
                    ShowLoginStatus("Bitte vergebe ein eigenes Passwort, bevor du fortfährst.", isError: true);
                    return;
                }
            }

            // Must be set before EnsureShellLicenseContext and StartHubPrepInBackground, which
            // both read ActiveLicenseState.
            ActiveLicenseState = result.State;
            _cachedDisplayName = result.State?.DisplayName ?? _cachedDisplayName;
            EnsureShellLicenseContext();
            // Prep starts here so token and bootstrap loading overlaps the 900 ms banner and the
            // update check.
            StartHubPrepInBackground();

            UiClickHelper.TryPlay();
            await ShowLoginSuccessAndBeginUpdateAsync().ConfigureAwait(true);
            return;
        }

        catch (Exception ex)
        {
            var message = "Die Anmeldung konnte nicht abgeschlossen werden:\n\n" + ex.Message;
            ShowLoginStatus(message, isError: true);
            MessageBox.Show(message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task ShowLoginSuccessAndBeginUpdateAsync()
    {
        // Disabling the form prevents edits or a new login during the success banner.
        LoginPanel.IsEnabled = false;
        ActivateButton.IsEnabled = false;
        SuccessBanner.Visibility = Visibility.Visible;
        SuccessBannerText.Text = string.IsNullOrWhiteSpace(_cachedDisplayName)
            ? "Anmeldung erfolgreich"
            : $"Anmeldung erfolgreich, {_cachedDisplayName.Trim()}!";
        ShellEntranceAnimator.FadeSlideIn(SuccessBanner, offsetY: 6, durationMs: 300);
        ShowLoginStatus(string.Empty);

        // Keeps the success banner visible for 900 ms, then moves to the update phase on the
        // deferred path.
        await Task.Delay(900).ConfigureAwait(true);
        ShowUpdatePhase(immediate: false);
    }

    private void SetBusy(bool isBusy)
    {
        _isActivating = isBusy;
        ActivateButton.IsEnabled = !isBusy;
        ActivateButton.Content = isBusy ? "Bitte warten …" : "Anmelden";
    }

    private void ShowLoginStatus(string message, bool isError = false)
    {
        LoginStatusText.Text = message;
        // Errors are shown in light coral; other messages use the ShellMutedBrush resource, or
        // light gray if it is missing.
        LoginStatusText.Foreground = isError
            ? Brushes.LightCoral
            : FindResource("ShellMutedBrush") as Brush ?? Brushes.LightGray;
    }

    private void SetModeCardsEnabled(bool enabled)
    {
        // A card is usable only when enabled is true and the bootstrap allows its mode key.
        var singleAllowed = enabled && ClientBootstrapContext.IsModeAllowed("single_player");
        var multiAllowed = enabled && ClientBootstrapContext.IsModeAllowed("multi_player");
        var remoteAllowed = enabled && ClientBootstrapContext.IsModeAllowed("remote_candidate");

        SinglePlayerCard.IsEnabled = singleAllowed;
        MultiPlayerCard.IsEnabled = multiAllowed;
        RemoteCandidateCard.IsEnabled = remoteAllowed;
        // Disabled cards are dimmed to 45 % opacity.
        SinglePlayerCard.Opacity = singleAllowed ? 1 : 0.45;
        MultiPlayerCard.Opacity = multiAllowed ? 1 : 0.45;
        RemoteCandidateCard.Opacity = remoteAllowed ? 1 : 0.45;
    }

    private void CompleteWithMode(GameMode mode)
    {
        LaunchFlowTrace.Step($"Hub mode selected: {mode}");
        // The selected mode and current license state go into Result; DialogResult true then
        // closes the dialog.
        Result = LaunchShellResult.Completed(ActiveLicenseState!, mode);
        DialogResult = true;
        Close();
    }

    private void SinglePlayer_Click(object sender, RoutedEventArgs e)
    {
        // Clicks on a disabled card are ignored; handled clicks are marked so they do not bubble
        // further.
        if (!SinglePlayerCard.IsEnabled)
            return;
        e.Handled = true;
        UiClickHelper.TryPlay();
        CompleteWithMode(GameMode.SinglePlayer);
    }

    private void MultiPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (!MultiPlayerCard.IsEnabled)
            return;
        e.Handled = true;
        UiClickHelper.TryPlay();
        CompleteWithMode(GameMode.MultiPlayer);
    }

    private void RemoteCandidate_Click(object sender, RoutedEventArgs e)
    {
        if (!RemoteCandidateCard.IsEnabled)
            return;
        e.Handled = true;
        UiClickHelper.TryPlay();
        CompleteWithMode(GameMode.RemoteCandidate);
    }
}

/// <summary>
/// Outcome returned to the caller of the shell window.
/// </summary>
public sealed class LaunchShellResult
{
    public bool Success { get; init; }
    public bool LoginSucceeded { get; init; }
    public bool UpdateSucceeded { get; init; }
    public LicenseState? LicenseState { get; init; }
    public GameMode GameMode { get; init; }

    /// <summary>
    /// Every flag is false, the license state is null and GameMode keeps its default value.
    /// </summary>
    public static LaunchShellResult Cancelled() => new();

    /// <summary>
    /// The only factory that sets Success; it also marks login and update as succeeded.
    /// </summary>
    public static LaunchShellResult Completed(LicenseState state, GameMode mode) => new()
    {
        Success = true,
        LoginSucceeded = true,
        UpdateSucceeded = true,
        LicenseState = state,
        GameMode = mode
    };
}
