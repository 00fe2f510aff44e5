/*
 * Runs the whole launch from process start to the live game windows. It installs crash logging,
 * loads the shell design, waits for a running updater, checks the saved licence and lets the
 * launch shell handle login and mode choice, then loops through the package picker (which can lead
 * back to the hub) until a package is chosen. Sound, graphics, design and the access token are
 * then prepared in order behind a progress window, before the mode's windows, presenter, key
 * routing and accessors are wired and shown. The soundset manager, graphicset manager, audio bus
 * and the one bootstrap task are fields shared by startup, the hub soundset switch and the hub
 * music methods.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WerWirdMillionaer.Domain.Game;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Infrastructure.Camera;
using WerWirdMillionaer.Infrastructure.Graphicsets;
using WerWirdMillionaer.Infrastructure.Soundsets;
using WerWirdMillionaer.Infrastructure.Settings;
using WerWirdMillionaer.Infrastructure.Video;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.UI;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer
{
    public partial class App : Application
    {
        /// <summary>
        /// The window that owns game keyboard input; both key handlers return early while it is
        /// null, so no key is routed before the game windows exist.
        /// </summary>
        private Window? _activeMainWindow;
        /// <summary>
        /// Created once by EnsureSoundsetManager and reused across the launch shell, the hub and
        /// the game, so soundset state survives from the menu into the game.
        /// </summary>
        private SoundsetManager? _startupSoundsets;
        private GraphicsetManager? _startupGraphicsets;
        /// <summary>
        /// Built over the soundset manager by EnsureAudioBusInfrastructure; it must not be created
        /// before the manager exists because it receives the manager in its constructor.
        /// </summary>
        private AudioBus? _audioBus;
        /// <summary>
        /// Becomes true only after presenter initialisation succeeds; key input and fastest-finger
        /// listening are enabled after the windows show only when it is set.
        /// </summary>
        private bool _startupSoundsetsInitialized;
        /// <summary>
        /// The single startup sound bootstrap; BeginStartupAudioBootstrap decides whether to reuse
        /// it or start a new one, and EnsureGameSoundsetReadyAsync clears it after the game
        /// soundset is ready.
        /// </summary>
        private System.Threading.Tasks.Task? _soundBootstrapTask;
        /// <summary>
        /// Hub music session counter. Each music request captures the value it was given, and any
        /// later increment makes that captured value stale, so late requests stop before playing.
        /// </summary>
        private int _shellHubMusicSession;
        /// <summary>
        /// Volatile so that CanStartShellHubMusic reads the latest flag without a lock when it runs
        /// in continuations after awaits.
        /// </summary>
        private volatile bool _launchPrepareActive;

        public App()
        {
            InitializeComponent();
            // Runs once in the instance constructor, so application resources are in place before
            // OnStartup creates any window.
            ShellResourceLoader.EnsureApplicationResources(this);
        }

        static App()
        {
            // Registered in the static constructor, which runs before the first instance exists,
            // so even a failure while constructing the application gets logged; thrown objects
            // that are not Exception are ignored.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                    WriteCrashLog("Unbehandelte Ausnahme (früh)", ex);
            };
        }

        /// <summary>
        /// An async void override: anything RunStartupAsync throws is caught below, logged with a
        /// message box and ends the process with exit code 1.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The crash handlers are installed before any startup work, so failures in the design
            // load, licence check or window setup are all covered.
            RegisterCrashHandlers();
            var ver = typeof(App).Assembly.GetName().Version;
            Log.Info("Wer wird Millionär startet — Build {0}", ver);
            Log.Info("Update-Kanal: {0}, ApiBaseUrl: {1}", UpdateChannelStore.Resolve(), ApiEndpoints.BaseUrl);

            try
            {
                // ConfigureAwait(true) keeps the catch block on the UI thread, where the message
                // box and Shutdown are called.
                await RunStartupAsync(e).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowFatalStartupError("Start fehlgeschlagen", ex);
                Shutdown(1);
            }
        }

        private void RegisterCrashHandlers()
        {
            // Marking the exception handled stops WPF from rethrowing it, but the application is
            // still shut down with code 1, so an unexpected UI error always ends the game after
            // the message; a failing Shutdown call is ignored.
            DispatcherUnhandledException += (_, args) =>
            {
                ShowFatalStartupError("Unerwarteter Fehler", args.Exception);
                args.Handled = true;
                try { Current?.Shutdown(1); } catch { }
            };

            // Unobserved task faults are only logged and marked observed; the game keeps running.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                WriteCrashLog("Unbeobachtete Task-Ausnahme", args.Exception);
                args.SetObserved();
            };
        }

        private async System.Threading.Tasks.Task RunStartupAsync(StartupEventArgs e)
        {
            AppIcon.RegisterForAllWindows();
            // Explicit shutdown mode is needed because several dialogs open and close before the
            // game window exists; without it, closing the first dialog could end the application.
            // It is switched to OnMainWindowClose once the game windows are up.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // A fresh cache session and facts session are started on every launch, so nothing from
            // an earlier run is reused by name.
            CacheSession.InitializeNewSession();
            ShowFactsService.BeginNewClientSession();
            Log.Info("App startup begin. BaseDirectory={0}, sessionCache={1}",
                AppDomain.CurrentDomain.BaseDirectory, CacheSession.CurrentSessionRoot);
            LaunchFlowTrace.Step("App startup begin");

            // The shell design must load from the server before anything else; on failure the
            // build version and the service's failure reason are shown and the process exits with
            // code 1 before any licence call.
            if (!await PublicShellDesignService.TryLoadAndApplyAsync().ConfigureAwait(true))
            {
                var asmVer = typeof(App).Assembly.GetName().Version?.ToString() ?? "unbekannt";
                var reason = PublicShellDesignService.LastFailureReason ?? "Unbekannter Fehler";
                MessageBox.Show(
                    "Das Standard-Design konnte nicht vom Server geladen werden.\n\n"
                    + "Version: " + asmVer + "\n"
                    + "Details: " + reason + "\n\n"
                    + "Bitte prüfe deine Internetverbindung und starte das Spiel neu.",
                    "Verbindung erforderlich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }

            // Blocks startup for up to five minutes while an updater process is still running.
            await WaitForPendingUpdaterAsync().ConfigureAwait(true);

            LicenseState activeLicenseState = null;
            LaunchShellHostWindow startupShell = null;

            var licenseService = new LicenseService();
            GameMode gameMode;

            try
            {
                // Registers the refresh callback on the shared access context, so later code can
                // renew the token through this same service instance without needing its own.
                LicenseAccessContext.RefreshAccessTokenAsync = () => licenseService.TryRefreshAccessTokenAsync();

                var licenseCheck = await licenseService.CheckSavedLicenseAsync().ConfigureAwait(true);
                LaunchShellStartPhase startPhase;
                // Three outcomes of the saved licence check: activation required opens the shell
                // in login-then-update phase with the saved email and name; not allowed shows the
                // check's message and exits with code 1; allowed stores the state, applies its
                // token and opens the shell in update-only phase.
                if (licenseCheck.RequiresActivation)
                {
                    startPhase = LaunchShellStartPhase.LoginThenUpdate;
                    startupShell = new LaunchShellHostWindow(
                        licenseService,
                        initialLicenseState: null,
                        startPhase: startPhase,
                        loginEmail: licenseService.GetSavedLoginEmail(),
                        loginDisplayName: licenseService.GetSavedDisplayName());
                }
                else if (!licenseCheck.IsAllowed)
                {
                    MessageBox.Show(
                        licenseCheck.Message,
                        "Lizenzprüfung fehlgeschlagen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Shutdown(1);
                    return;
                }
                else
                {
                    activeLicenseState = licenseCheck.State;
                    LicenseAccessContext.TryApplyFromState(activeLicenseState);
                    startPhase = LaunchShellStartPhase.UpdateOnly;
                    startupShell = new LaunchShellHostWindow(
                        licenseService,
                        initialLicenseState: activeLicenseState,
                        startPhase: startPhase,
                        loginEmail: null,
                        loginDisplayName: null);
                }

                // The audio bus always exists before the shell opens, but the sound bootstrap is
                // started here only when no login is required, since in the login branch no
                // licence state has been applied yet.
                EnsureAudioBusInfrastructure();
                if (startPhase != LaunchShellStartPhase.LoginThenUpdate)
                    BeginStartupAudioBootstrap();
                LaunchFlowTrace.Step("Launch shell ShowDialog begin");
                // ShowDialog blocks in a nested message loop; the launch counts as successful only
                // when the dialog returned true and the shell's own result reports success.
                var shellResult = startupShell.ShowDialog();
                var ok = shellResult == true && startupShell.Result.Success;
                LaunchFlowTrace.Step(ok ? "Launch shell closed OK" : "Launch shell cancelled");
                if (!ok)
                {
                    Shutdown(1);
                    return;
                }

                // The shell may hold a newer licence state after login; when it returns none the
                // state from the saved check is kept.
                activeLicenseState = startupShell.ActiveLicenseState ?? activeLicenseState;
                gameMode = startupShell.Result.GameMode;
                LaunchFlowTrace.Step($"Mode selected: {gameMode}");
            }
            catch (Exception ex)
            {
                // Any exception from the licence check or the shell ends startup with code 1 after
                // showing its message.
                MessageBox.Show(
                    "Die Lizenzprüfung konnte nicht gestartet werden:\n\n" + ex.Message,
                    "Lizenzprüfung fehlgeschlagen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // The master flag is computed once and reused for log mirroring, licence-scoped
            // settings, the engine and the tutorial hint query.
            var isMasterLicense = LicenseService.IsMasterLicense(activeLicenseState);
            ServerLogMirror.Configure(isMasterLicense);
            if (isMasterLicense)
            {
                Log.Info("License check passed. Master license — local logs: {0}", Log.ProgramLogPath);
            }
            else
            {
                Log.Info("License check passed. ServerLogMirror configured.");
            }
            // Applied again after the shell, because the state may have changed during login.
            LicenseAccessContext.TryApplyFromState(activeLicenseState);
            TryApplyServerDesignFromBootstrap();

            // A cached context is used when a playable bootstrap exists and a valid token can be
            // had; otherwise the full EnsureReadyAsync runs against the licence state, and any
            // failure ends startup with code 1.
            var playContext = await TryGetCachedPlayContextAsync().ConfigureAwait(true);
            playContext ??= await PlayContextService.EnsureReadyAsync(activeLicenseState).ConfigureAwait(true);
            if (!playContext.Success)
            {
                MessageBox.Show(playContext.Message, "Verbindung erforderlich",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }

            // Applied a second time after the play context step; it does nothing when the
            // bootstrap carries no design tokens.
            TryApplyServerDesignFromBootstrap();
            ApplyLicenseScopedSettings(activeLicenseState, isMasterLicense);

            // Starts the bootstrap if needed and waits for it, which covers the login branch where
            // it was not started before the shell.
            await EnsureStartupAudioBootstrapCompleteAsync().ConfigureAwait(true);

            var postModePrepTask = System.Threading.Tasks.Task.CompletedTask;

            LaunchCountryWindow countryWindow;
            // Each pass builds a new picker and starts new background prep. Going back to the hub
            // waits for that prep, reopens the shell in hub-only phase and loops with the
            // re-selected mode; cancelling waits for the prep and exits with code 0; choosing a
            // package leaves the loop.
            while (true)
            {
                countryWindow = new LaunchCountryWindow();
                // Settings loading and the audio output probe run while the picker is open, so
                // they overlap with the player's choice.
                postModePrepTask = BeginPostModeBackgroundPrepAsync();
                Log.Info("Package picker opened.");
                LaunchFlowTrace.Step("Package picker ShowDialog begin");
                var packageResult = countryWindow.ShowDialog();
                LaunchFlowTrace.StopUiHeartbeatMonitor();

                if (countryWindow.RequestNavigateToHub)
                {
                    LaunchFlowTrace.Step("Package picker navigate back to hub");
                    var hubBackPrepId = LaunchFlowTrace.BeginOperation("postModePrepTask after hub back");
                    // The prep of this pass is awaited before the next pass starts another one, so
                    // two preps never run at once.
                    await postModePrepTask.ConfigureAwait(true);
                    LaunchFlowTrace.EndOperation(hubBackPrepId, "postModePrepTask after hub back");
                    startupShell = new LaunchShellHostWindow(
                        licenseService,
                        initialLicenseState: activeLicenseState,
                        startPhase: LaunchShellStartPhase.HubOnly,
                        loginEmail: null,
                        loginDisplayName: activeLicenseState?.DisplayName);
                    LaunchFlowTrace.Step("Launch shell hub (re-entry) ShowDialog begin");
                    var reentryResult = startupShell.ShowDialog();
                    // Closing the hub without a successful result is treated as a normal exit with
                    // code 0, not as an error.
                    if (!reentryResult.GetValueOrDefault() || !startupShell.Result.Success)
                    {
                        Shutdown(0);
                        return;
                    }

                    activeLicenseState = startupShell.ActiveLicenseState ?? activeLicenseState;
                    gameMode = startupShell.Result.GameMode;
                    LaunchFlowTrace.Step($"Mode re-selected: {gameMode}");
                    continue;
                }

                // A picker closed without a confirmed result or without a package ends the
                // application with code 0.
                if (!packageResult.GetValueOrDefault() || countryWindow.SelectedPackage == null)
                {
                    LaunchFlowTrace.Step("Package picker cancelled");
                    var cancelPrepId = LaunchFlowTrace.BeginOperation("postModePrepTask after cancel");
                    await postModePrepTask.ConfigureAwait(true);
                    LaunchFlowTrace.EndOperation(cancelPrepId, "postModePrepTask after cancel");
                    Shutdown(0);
                    return;
                }

                break;
            }

            var selectedPackage = countryWindow.SelectedPackage;
            Log.Info("Package selected: {0}, variantId={1}, soundset={2}",
                selectedPackage.MenuLabel,
                selectedPackage.VariantId, selectedPackage.SoundsetId);
            LaunchFlowTrace.Step($"Package selected: {selectedPackage.MenuLabel}, variantId={selectedPackage.VariantId}, soundset={selectedPackage.SoundsetId}");
            var selectedSoundsetId = selectedPackage.SoundsetId;
            var selectedDesignPreset = selectedPackage.DesignPreset;
            var selectedVariantId = selectedPackage.VariantId;
            // The chosen variant is recorded before any preparation, so later server calls in this
            // session use it.
            SessionVariantContext.Set(selectedVariantId, selectedPackage.VariantKey);
            // Bumps the hub music session and sets the prepare flag, so any hub music attempt
            // still awaiting sees a stale session and stops before playing.
            MarkLaunchPrepareActive();
            // Menu music is gated and stopped immediately so nothing from the hub plays into the
            // loading phase.
            GameMenuMusicGate.Close();
            GameMenuMusicController.StopImmediate();

            var prepareWindow = LaunchPrepareWindow.ForGameStart();
            // The window is shown at 8 percent and the UI is given one render pass, so it is
            // visible before the long awaits that follow.
            prepareWindow.SetProgress(8, "Design und Sound werden geladen …");
            prepareWindow.Show();
            prepareWindow.Activate();
            await YieldUiRenderAsync().ConfigureAwait(true);
            // The last picker pass's prep must be finished before the sound checks below, since it
            // loads the game settings.
            await postModePrepTask.ConfigureAwait(true);

            // Started without awaiting; the video engine warmup runs at background priority while
            // the next steps continue.
            WarmupVideoEngineAsync();
            await YieldUiRenderAsync().ConfigureAwait(true);

            var soundAccessId = LaunchFlowTrace.BeginOperation("EnsureSoundAccessAsync");
            // Sound access is checked before any asset download; on failure the message depends on
            // whether a token exists at all.
            if (!await EnsureSoundAccessAsync().ConfigureAwait(true))
            {
                LaunchFlowTrace.EndOperation(soundAccessId, "EnsureSoundAccessAsync", new InvalidOperationException("failed"));
                try { prepareWindow.Close(); } catch { }
                MessageBox.Show(BuildGameSoundsetFailureMessage(), "Lizenzprüfung fehlgeschlagen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }
            LaunchFlowTrace.EndOperation(soundAccessId, "EnsureSoundAccessAsync");

            await YieldUiRenderAsync().ConfigureAwait(true);

            // The engine is created now but initialised later; for master licences email and
            // serial stay unset.
            var preloadedEngine = new GameEngine(new ApiGameVariantRepository());
            preloadedEngine.IsMasterLicense = isMasterLicense;
            if (!isMasterLicense)
            {
                preloadedEngine.LicenseEmail = activeLicenseState?.Email ?? string.Empty;
                preloadedEngine.LicenseSerial = activeLicenseState?.Serial ?? string.Empty;
            }

            var designId = LaunchFlowTrace.BeginOperation("ShellDesignPresetService.Apply(" + selectedDesignPreset + ")");
            // The design preset is applied before assets are fetched; the graphics step below uses
            // the same preset.
            await ShellDesignPresetService.ApplyForDesignPresetAsync(selectedDesignPreset).ConfigureAwait(true);
            LaunchFlowTrace.EndOperation(designId, "ShellDesignPresetService.Apply");
            await YieldUiRenderAsync().ConfigureAwait(true);

            var soundsetId = LaunchFlowTrace.BeginOperation("EnsureGameSoundsetReadyAsync(" + selectedSoundsetId + ")");
            var graphicsId = LaunchFlowTrace.BeginOperation("EnsureGameGraphicsReadyAsync(" + selectedDesignPreset + ")");
            // Sound and graphics preparation run at the same time. Both methods catch their own
            // exceptions and return false, so WhenAll does not throw here and reading Result
            // afterwards is safe.
            var soundReadyTask = EnsureGameSoundsetReadyAsync(selectedSoundsetId);
            var graphicsReadyTask = EnsureGameGraphicsReadyAsync(selectedDesignPreset);
            await System.Threading.Tasks.Task.WhenAll(soundReadyTask, graphicsReadyTask).ConfigureAwait(true);

            // If either step failed the window closes, a message naming what failed is shown and
            // the process exits with code 1.
            if (!soundReadyTask.Result || !graphicsReadyTask.Result)
            {
                LaunchFlowTrace.EndOperation(soundsetId, "EnsureGameSoundsetReadyAsync", new InvalidOperationException("failed"));
                LaunchFlowTrace.EndOperation(graphicsId, "EnsureGameGraphicsReadyAsync", new InvalidOperationException("failed"));
                try { prepareWindow.Close(); } catch { }
                MessageBox.Show(BuildGameAssetFailureMessage(soundReadyTask.Result, graphicsReadyTask.Result),
                    "Start fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }

            LaunchFlowTrace.EndOperation(soundsetId, "EnsureGameSoundsetReadyAsync");
            LaunchFlowTrace.EndOperation(graphicsId, "EnsureGameGraphicsReadyAsync");
            await YieldUiRenderAsync().ConfigureAwait(true);
            prepareWindow.SetProgress(28, "Spielpaket ist bereit …");

            // A variant id of zero or less becomes null, meaning the engine picks the variant
            // without a preference.
            int? preferredVariantId = selectedVariantId > 0 ? selectedVariantId : null;
            await EnsureUiThreadAsync().ConfigureAwait(true);

            // The protected server token must be valid before engine initialisation; otherwise the
            // player is asked to log in again and startup ends with code 1.
            if (!await LicenseAccessContext.EnsureValidTokenAsync().ConfigureAwait(true))
            {
                try { prepareWindow.Close(); } catch { }
                MessageBox.Show(
                    "Der geschützte Serverzugang konnte nicht eingerichtet werden.\n\n"
                    + "Bitte melde dich erneut an und versuche es noch einmal.",
                    "Start fehlgeschlagen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }

            // Started without awaiting and handed to the presenter as its pending init task, so
            // building the windows overlaps with loading the variant.
            var enginePreloadTask =
                preloadedEngine.InitializeAsync(preferredVariantId);

            Host? host = null;
            Contestant contestant;
            Audience audience;
            Window mainGameWindow;

            try
            {
                await EnsureUiThreadAsync().ConfigureAwait(true);
                prepareWindow.SetProgress(42, "Spieloberfläche wird aufgebaut …");
                await YieldUiRenderAsync().ConfigureAwait(true);

                IGameView gameView;
                // Per mode: single player makes the contestant window the keyboard-driven main
                // window; multiplayer makes the host window main, sets contestant and audience to
                // no-activate and wraps the view for remote state tracking; any other mode is
                // remote candidate with the contestant window as main.
                if (gameMode == GameMode.SinglePlayer)
                {
                    contestant = new Contestant();
                    // A render pass between window constructions keeps the progress window painted
                    // while each heavy window is built.
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    audience = new Audience();
                    await YieldUiRenderAsync().ConfigureAwait(true);

                    contestant.EnableKeyboardControl();
                    PrepareNonInteractiveWindow(audience);

                    gameView = new SinglePlayerGameView(contestant.Display, audience.Display);
                    mainGameWindow = contestant;
                }
                else if (gameMode == GameMode.MultiPlayer)
                {
                    host = new Host();
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    contestant = new Contestant();
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    audience = new Audience();
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    PrepareNonInteractiveWindow(contestant);
                    contestant.EnableFastestFingerKeyControl();
                    PrepareNonInteractiveWindow(audience);

                    var networkGameView = new MultiGameView(
                        host.Display,
                        contestant.Display,
                        audience.Display);

                    var remoteClient = new RemoteDisplayStateClient();
                    gameView = new RemoteTrackingGameView(networkGameView, remoteClient);
                    mainGameWindow = host;
                }
                else
                {
                    contestant = new Contestant();
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    audience = new Audience();
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    contestant.EnableRemoteCandidateKeyControl();
                    PrepareNonInteractiveWindow(audience);

                    gameView = new RemoteCandidateGameView(contestant.Display, audience.Display);
                    mainGameWindow = contestant;
                }
                _activeMainWindow = mainGameWindow;

                StableGamePresenter? presenter = null;
                RemoteCandidatePresenter? remotePresenter = null;
                TutorialHintController? tutorialHints = null;

                // Remote candidate mode uses its own presenter with no engine; the other modes
                // share one engine-backed presenter that is published globally and attached to the
                // windows.
                if (gameMode != GameMode.RemoteCandidate)
                {
                    presenter = new StableGamePresenter(gameView, preloadedEngine);
                    presenter.PendingEngineInitTask = enginePreloadTask;
                    presenter.PreferredVariantId = preferredVariantId;

                    // Published so the key handlers can read whether inputs are currently enabled.
                    GamePresenterAccessor.Set(presenter);

                    host?.AttachPresenter(presenter);
                    contestant.AttachPresenter(presenter);
                }
                else
                {
                    remotePresenter = new RemoteCandidatePresenter(gameView);
                }

                // Accessors are pointed at the startup managers; the graphics accessor is set only
                // when a graphics manager was created.
                SoundsetAccessor.Set(_startupSoundsets);
                if (_startupGraphicsets != null)
                    GraphicsetAccessor.Set(_startupGraphicsets);
                var audioBus = _audioBus!;
                audioBus.IsEnabled = true;
                audioBus.SetMasterVolume(1f);
                AudioBusAccessor.Set(audioBus);

                // Registered for every Window class, so key presses in any game window reach
                // GlobalKeyDown.
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    Keyboard.KeyDownEvent,
                    new KeyEventHandler(GlobalKeyDown),
                    handledEventsToo: true);

                // PreProcessInput sees key events before they are routed to any element, which
                // lets host keys be taken while focus sits outside the main window.
                InputManager.Current.PreProcessInput += GamePreProcessInput;

                // Setting MainWindow matters once shutdown mode becomes OnMainWindowClose: closing
                // this window then ends the application.
                MainWindow = mainGameWindow;

                if (gameMode != GameMode.RemoteCandidate)
                {
                    // Keys stay disabled until the windows are shown; the startup-ready flag is
                    // set to true only at the end.
                    KeyBindingConfig.SetStartupReady(false);
                    KeyBindingConfig.SetMultiplayerMode(gameMode == GameMode.MultiPlayer);
                    KeyBindingConfig.SetFastestFingerApi(new FastestFingerApi());
                    if (host != null)
                        KeyBindingConfig.SetHostBoard(host.GameBoardControl);
                    KeyBindingConfig.SetContestantBoard(contestant.GameBoardControl);
                    KeyBindingConfig.SetAudienceBoard(audience.GameBoardControl);
                    FastestFingerControllerAccessor.Set(new FastestFingerController(contestant.GameBoardControl));
                }
                else
                {
                    KeyBindingConfig.SetRemoteCandidateMode(true);
                    KeyBindingConfig.SetRemoteFfPollAllowed(false);
                    KeyBindingConfig.SetFastestFingerApi(new FastestFingerApi());
                    KeyBindingConfig.SetContestantBoard(contestant.GameBoardControl);
                    KeyBindingConfig.SetAudienceBoard(audience.GameBoardControl);
                    FastestFingerControllerAccessor.Set(new FastestFingerController(contestant.GameBoardControl));
                }

                try
                {
                    // Only one presenter is non-null here: the remote one in remote candidate
                    // mode, the shared one otherwise.
                    var presenterInit = remotePresenter != null
                        ? remotePresenter.InitializeAsync()
                        : presenter!.InitializeAsync();

                    prepareWindow.SetProgress(58, "Verbindung zum Server …");
                    var variantReady = System.Threading.Tasks.Task.WhenAll(presenterInit);
                    // Races initialisation against a 45-second delay. If initialisation takes 50
                    // seconds the delay wins at 45, a timeout exception is thrown into the catch
                    // below and startup ends with code 1, while initialisation itself is not
                    // cancelled.
                    var startupTimeout = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(45));
                    var completed = await System.Threading.Tasks.Task.WhenAny(variantReady, startupTimeout).ConfigureAwait(true);
                    if (completed != variantReady)
                    {
                        throw CreateStartupTimeoutException(presenterInit, preloadedEngine);
                    }
                    // Awaiting again rethrows the initialisation exception when the task faulted,
                    // which sends it to the catch below.
                    await variantReady.ConfigureAwait(true);
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    prepareWindow.SetProgress(74, "Spielvariante geladen …");

                    prepareWindow.SetProgress(86, "Sounds werden vorbereitet …");
                    await YieldUiRenderAsync().ConfigureAwait(true);
                    prepareWindow.SetProgress(96, "Spiel startet gleich …");
                    _startupSoundsetsInitialized = true;
                    prepareWindow.SetProgress(100, "Fertig");
                    Log.Info("Presenter initialization successful");

                    // Tutorial hints (only for non-remote modes, server-gated)
                    if (gameMode != GameMode.RemoteCandidate && presenter != null)
                    {
                        // Tutorial hints are optional: a failed status fetch is only logged and
                        // the game starts without them.
                        try
                        {
                            var hintsEnabled = await TutorialHintsStatusClient.FetchEnabledAsync(isMasterLicense).ConfigureAwait(true);
                            if (hintsEnabled)
                            {
                                tutorialHints = new TutorialHintController(presenter.HostOverlay);
                                presenter.TutorialHints = tutorialHints;

                                // The hint controller is disposed when the main window closes, so
                                // it does not outlive the game.
                                mainGameWindow.Closed += (_, _) => tutorialHints.Dispose();
                                KeyBindingConfig.SetTutorialHintController(tutorialHints);
                            }
                        }
                        catch (Exception hx)
                        {
                            Log.Info("Tutorial hints status fetch failed (non-fatal): {0}", hx.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Presenter initialization failed", ex);

                    // The message is built from the exception chain: access-denied problems point
                    // at the sound cache folder, and server and session errors get their own lead
                    // line.
                    string details = FormatStartupFailureDetails(ex);

                    MessageBox.Show(
                        "Das Spiel konnte nicht vollständig geladen werden:\n\n" +
                        details,
                        "Start fehlgeschlagen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    Shutdown(1);
                    return;
                }
                finally
                {
                    // The progress window closes on success, on failure and on the early return
                    // alike.
                    prepareWindow.Close();
                }

                // The window that guards exiting is the host in multiplayer and the contestant
                // otherwise; the remaining windows are registered as satellites.
                if (host != null)
                {
                    GameExitGuard.RegisterExitOwner(host);
                    GameExitGuard.RegisterSatellites(contestant, audience);
                }
                else
                {
                    GameExitGuard.RegisterExitOwner(contestant);
                    GameExitGuard.RegisterSatellites(audience);
                }

                ShowGameWindows(mainGameWindow, host, contestant, audience);
                DevelopmentChannelIndicator.ApplyToAllGameWindows(host, contestant, audience);
                LaunchFlowTrace.Step("Game windows shown");

                // Keys are enabled only after the windows are shown; in multiplayer fastest-finger
                // listening also begins here and the welcome hint is shown if hints are on.
                if (_startupSoundsetsInitialized)
                {
                    if (gameMode != GameMode.RemoteCandidate)
                    {
                        KeyBindingConfig.SetStartupReady(true);
                        if (gameMode == GameMode.MultiPlayer)
                            FastestFingerControllerAccessor.TryGet()?.BeginListening();
                        tutorialHints?.ShowWelcomeHint();
                    }
                    else
                    {
                        KeyBindingConfig.SetRemoteFfPollAllowed(false);
                    }
                }

                try { Log.AudioInfo("Game startup audio ready"); } catch { }

                Log.Info("Game windows shown. Soundset={0}, VariantId={1}, Mode={2}",
                    _startupSoundsets?.SelectedSoundsetId ?? "none",
                    selectedVariantId,
                    gameMode);
                Log.Info("Game startup complete — entering main loop.");

                // From here on, closing the main game window ends the application.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception ex)
            {
                // Any failure while building or wiring the windows closes the progress window,
                // shows the message and exits with code 1.
                try { prepareWindow.Close(); } catch { }
                Log.Error("Game window setup failed", ex);
                MessageBox.Show(
                    "Das Spiel konnte nicht gestartet werden:\n\n" + ex.Message,
                    "Start fehlgeschlagen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Non-master licences scope camera config, game settings and the host announcement to
        /// their serial; master licences clear it, so they use the unscoped data.
        /// </summary>
        private static void ApplyLicenseScopedSettings(LicenseState activeLicenseState, bool isMasterLicense)
        {
            if (!isMasterLicense)
            {
                CameraConfigLoader.LicenseSerial = activeLicenseState?.Serial ?? string.Empty;
                GameSettingsLoader.LicenseSerial = activeLicenseState?.Serial ?? string.Empty;
                KeyBindingConfig.InitHostAnnouncement(activeLicenseState?.Serial ?? string.Empty);
            }
            else
            {
                CameraConfigLoader.LicenseSerial = string.Empty;
                GameSettingsLoader.LicenseSerial = string.Empty;
                KeyBindingConfig.InitHostAnnouncement(string.Empty);
            }
        }

        /// <summary>
        /// Preferences load synchronously on the caller's thread; the rest runs on the thread pool.
        /// A settings load failure is ignored, and the output device probe runs on the UI
        /// dispatcher at background priority and only logs the device name, disposing it right
        /// away.
        /// </summary>
        private System.Threading.Tasks.Task BeginPostModeBackgroundPrepAsync()
        {
            AudioOutputSelector.LoadPreferences();
            return System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await GameSettingsLoader.LoadAsync().ConfigureAwait(false);
                }
                catch
                {
                }

                try
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        using var device = AudioOutputSelector.GetRenderDevice();
                        Log.AudioInfo("Audio build {0}, selected output: {1}",
                            typeof(App).Assembly.GetName().Version,
                            device.FriendlyName);
                    }, DispatcherPriority.Background).Task.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try { Log.AudioWarn("Audio output probe failed: {0}", ex.Message); } catch { }
                }
            });
        }

        /// <summary>
        /// Awaiting an empty callback queued at Render priority lets pending work at that priority
        /// or above, such as layout and drawing, run first, so the progress window repaints between
        /// long steps.
        /// </summary>
        private static System.Threading.Tasks.Task YieldUiRenderAsync()
        {
            return Application.Current.Dispatcher
                .InvokeAsync(() => { }, DispatcherPriority.Render)
                .Task;
        }

        /// <summary>
        /// Returns at once on the UI thread; otherwise it completes after a round trip through the
        /// dispatcher.
        /// </summary>
        private static System.Threading.Tasks.Task EnsureUiThreadAsync()
        {
            var dispatcher = Application.Current.Dispatcher;
            if (dispatcher.CheckAccess())
                return System.Threading.Tasks.Task.CompletedTask;
            return dispatcher.InvokeAsync(() => { }).Task;
        }

        /// <summary>
        /// The returned task is not awaited by its caller, so a slow warmup does not delay the
        /// start.
        /// </summary>
        private static System.Threading.Tasks.Task WarmupVideoEngineAsync()
        {
            return Application.Current.Dispatcher
                .InvokeAsync(() => { LibVlcEngine.TryWarmup(); }, DispatcherPriority.Background)
                .Task;
        }

        /// <summary>
        /// Loads menu music for the bootstrap's active soundset (null when blank), warms the
        /// startup music if the manifest has it, then the click sound. Every error is logged and
        /// swallowed, so the bootstrap task does not fault from this code.
        /// </summary>
        private async System.Threading.Tasks.Task BootstrapStartupSoundsAsync()
        {
            try
            {
                var activeSoundsetId = ClientBootstrapContext.Current?.ActiveSoundsetId;
                await _startupSoundsets!.EnsureMenuMusicReadyAsync(
                    string.IsNullOrWhiteSpace(activeSoundsetId) ? null : activeSoundsetId).ConfigureAwait(false);
                if (_startupSoundsets.HasManifestKey("music.startup"))
                    await _audioBus!.WarmupStartupMusicAsync().ConfigureAwait(false);
                await WarmupRemainingStartupSoundsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try { Log.AudioError("Soundset bootstrap failed (non-fatal)", ex); } catch { }
            }
        }

        private async System.Threading.Tasks.Task WarmupRemainingStartupSoundsAsync()
        {
            try
            {
                // The startup priority cache is awaited first, so the click file is checked only
                // after the priority files had their chance to download.
                var priorityTask = _startupSoundsets?.StartupPriorityCacheTask;
                if (priorityTask != null)
                    await priorityTask.ConfigureAwait(false);
                if (_startupSoundsets == null || _audioBus == null)
                    return;

                var clickPath = _startupSoundsets.Resolve("sfx.misc.click");
                var exists = AudioPlaybackPaths.IsAvailable(clickPath);
                Log.AudioInfo("sfx.misc.click -> {0} (exists={1})", clickPath, exists);
                if (exists)
                {
                    await _audioBus.WarmupClickAsync().ConfigureAwait(false);
                }
                else
                {
                    Log.AudioError("Klick-Sound fehlt vor Modusauswahl: {0}", clickPath);
                }
            }
            catch (Exception ex)
            {
                try { Log.AudioError("Startup sound warmup failed (non-fatal)", ex); } catch { }
            }
        }

        /// <summary>
        /// Returns false instead of throwing on every failure. Steps in order: sound access, shared
        /// audio objects, waiting for the bootstrap, choosing or loading the soundset, the priority
        /// cache, a click sound that exists on disk, the full cache and the warmups.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureGameSoundsetReadyAsync(string selectedSoundsetId)
        {
            try
            {
                Log.Info("EnsureGameSoundsetReadyAsync start. soundset={0}, cache={1}",
                    selectedSoundsetId, CacheSession.SessionSoundsetsRoot);
                LaunchFlowTrace.Step("EnsureGameSoundsetReadyAsync start soundset=" + (selectedSoundsetId ?? "(default)"));

                if (!await EnsureSoundAccessAsync().ConfigureAwait(false))
                {
                    Log.Error("EnsureGameSoundsetReadyAsync: sound access probe failed");
                    return false;
                }

                EnsureAudioBusInfrastructure();
                BeginStartupAudioBootstrap();
                var soundsets = _startupSoundsets!;

                if (_soundBootstrapTask != null)
                {
                    try
                    {
                        // Bootstrap errors are ignored here; the checks below decide readiness on
                        // their own.
                        await _soundBootstrapTask.ConfigureAwait(true);
                    }
                    catch
                    {
                    }
                }

                // The bootstrapped soundset is reused when its id matches the chosen one ignoring
                // case and a manifest is loaded, for example when both are the same id in
                // different letter case.
                if (!string.IsNullOrWhiteSpace(selectedSoundsetId)
                    && string.Equals(soundsets.SelectedSoundsetId, selectedSoundsetId, StringComparison.OrdinalIgnoreCase)
                    && soundsets.CurrentManifest != null)
                {
                    Log.AudioInfo("EnsureGameSoundsetReadyAsync: reusing bootstrapped soundset {0}",
                        soundsets.SelectedSoundsetId);
                }
                else
                {
                    // With a non-blank id, InitializeAsync runs when TrySwitchSoundsetAsync
                    // returns false. With a blank id, or when the switch returned true, the set is
                    // initialised only if no manifest is loaded yet.
                    var switched = !string.IsNullOrWhiteSpace(selectedSoundsetId)
                        && !await soundsets.TrySwitchSoundsetAsync(selectedSoundsetId).ConfigureAwait(true);

                    if (switched)
                    {
                        await soundsets.InitializeAsync(selectedSoundsetId).ConfigureAwait(true);
                    }
                    else if (soundsets.CurrentManifest == null)
                    {
                        var initId = LaunchFlowTrace.BeginOperation("SoundsetManager.InitializeAsync");
                        await soundsets.InitializeAsync(selectedSoundsetId).ConfigureAwait(true);
                        LaunchFlowTrace.EndOperation(initId, "SoundsetManager.InitializeAsync");
                    }
                }

                try
                {
                    // A failed priority cache means the game soundset is not ready; it is logged
                    // and reported as false.
                    await soundsets.EnsureStartupPriorityReadyAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Log.Error("EnsureGameSoundsetReadyAsync: startup priority cache failed", ex);
                    return false;
                }

                // The click sound must be listed in the manifest and present on disk, since the
                // game's input feedback depends on it.
                if (!_startupSoundsets.HasManifestKey("sfx.misc.click"))
                {
                    Log.Error("EnsureGameSoundsetReadyAsync: manifest missing sfx.misc.click");
                    return false;
                }

                if (!_startupSoundsets.TryResolve("sfx.misc.click", out var clickPath)
                    || !AudioPlaybackPaths.IsAvailable(clickPath))
                {
                    Log.Error("EnsureGameSoundsetReadyAsync: click sound missing at {0}", clickPath ?? "(null)");
                    return false;
                }

                await _audioBus.WarmupClickAsync().ConfigureAwait(true);

                var fullCacheId = LaunchFlowTrace.BeginOperation("SoundsetManager.WaitForFullCacheAsync");
                // Waits until every file of the soundset is cached before the game windows are
                // built.
                await soundsets.WaitForFullCacheAsync(selectedSoundsetId).ConfigureAwait(true);
                LaunchFlowTrace.EndOperation(fullCacheId, "SoundsetManager.WaitForFullCacheAsync");

                // The three warmups run on the thread pool so they do not hold the UI thread; the
                // cache warmup is given the value 8.
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    await _audioBus.WarmupStartupSoundsAsync().ConfigureAwait(false);
                    await _audioBus.WarmupHostIntroSoundsAsync().ConfigureAwait(false);
                    await _audioBus.WarmupCacheAsync(8).ConfigureAwait(false);
                }).ConfigureAwait(true);

                // Startup music and the click are warmed again after the full cache is in place.
                if (_startupSoundsets.HasManifestKey("music.startup"))
                    await _audioBus.WarmupStartupMusicAsync().ConfigureAwait(true);

                if (_startupSoundsets.HasManifestKey("sfx.misc.click"))
                    await _audioBus.WarmupClickAsync().ConfigureAwait(true);

                // Clearing the task makes the next BeginStartupAudioBootstrap call start a new
                // bootstrap instead of reusing this one.
                _soundBootstrapTask = null;
                Log.AudioInfo("Game soundset ready: {0}", _startupSoundsets.SelectedSoundsetId);
                LaunchFlowTrace.Step("EnsureGameSoundsetReadyAsync OK soundset=" + _startupSoundsets.SelectedSoundsetId);
                return true;
            }
            catch (Exception ex)
            {
                LaunchFlowTrace.Fail("EnsureGameSoundsetReadyAsync", ex);
                Log.Error("EnsureGameSoundsetReadyAsync failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Ensures sound downloads have a valid access token; shows an error when the sound catalog is not reachable.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> EnsureSoundAccessBeforePackageSelectionAsync()
        {
            if (await EnsureSoundAccessAsync().ConfigureAwait(true))
                return true;

            MessageBox.Show(BuildGameSoundsetFailureMessage(), "Start fehlgeschlagen",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Up to two attempts. A missing token is refreshed first, and if still none exists it
        /// returns false at once. A failed catalog probe invalidates the token, so on the second
        /// attempt a fresh one is requested; if that probe succeeds the method returns true,
        /// otherwise false.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> EnsureSoundAccessAsync()
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (!LicenseAccessContext.HasValidToken)
                    await new LicenseService().TryRefreshAccessTokenAsync().ConfigureAwait(true);

                if (!LicenseAccessContext.HasValidToken)
                    return false;

                if (await ProbeSoundCatalogAsync().ConfigureAwait(true))
                    return true;

                Log.Warn("Sound access probe failed (attempt {0}); requesting fresh access token.", attempt + 1);
                LicenseAccessContext.InvalidateToken();
            }

            return false;
        }

        /// <summary>
        /// Access counts as working only when the catalog call reports success and lists at least
        /// one soundset; any exception counts as failure.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> ProbeSoundCatalogAsync()
        {
            try
            {
                var client = new SoundsetCatalogClient();
                var catalog = await client.GetCatalogAsync().ConfigureAwait(true);
                return catalog.Ok && catalog.Soundsets.Count > 0;
            }
            catch (Exception ex)
            {
                Log.Warn("Sound catalog probe failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Both failed, or graphics only, get the asset messages with the log path; a sound-only
        /// failure falls through to the soundset message.
        /// </summary>
        private static string BuildGameAssetFailureMessage(bool soundsetReady, bool graphicsReady)
        {
            if (!soundsetReady && !graphicsReady)
            {
                return "Die Spieldateien (Soundset und Grafiken) konnten nicht vom Server geladen werden.\n\n"
                    + "Bitte prüfe deine Internetverbindung und starte das Spiel neu.\n"
                    + "Details stehen in " + Log.AllLogPath + ".";
            }

            if (!graphicsReady)
            {
                return "Die Spieldateien (Grafiken) konnten nicht vom Server geladen werden.\n\n"
                    + "Bitte prüfe deine Internetverbindung und starte das Spiel neu.\n"
                    + "Details stehen in " + Log.AllLogPath + ".";
            }

            return BuildGameSoundsetFailureMessage();
        }

        private static string BuildGameSoundsetFailureMessage()
        {
            // A missing token points the player to logging in again rather than to the connection.
            if (!LicenseAccessContext.HasValidToken)
            {
                return "Der geschützte Sound-Zugang konnte nicht eingerichtet werden.\n\n"
                    + "Bitte melde dich erneut mit deinen Website-Zugangsdaten an und versuche es noch einmal.";
            }

            return "Die Spieldateien (Soundset) konnten nicht vom Server geladen werden.\n\n"
                + "Bitte prüfe deine Internetverbindung und starte das Spiel neu.\n"
                + "Details stehen in " + Log.AllLogPath + ".";
        }

        /// <summary>
        /// Returns success without a server round trip when a playable bootstrap exists and a valid
        /// token can be had; null tells the caller to run the full play context setup.
        /// </summary>
        private static async System.Threading.Tasks.Task<PlayContextResult?> TryGetCachedPlayContextAsync()
        {
            if (!PlayContextService.HasPlayableBootstrap())
                return null;

            if (!LicenseAccessContext.HasValidToken)
                await new LicenseService().TryRefreshAccessTokenAsync().ConfigureAwait(true);

            if (!LicenseAccessContext.HasValidToken)
                return null;

            return PlayContextResult.Ok();
        }

        /// <summary>
        /// Checks run in order: access denied anywhere in the chain wins, then variant or 5xx
        /// server messages, then session messages, else the innermost text alone. An HttpClient
        /// message such as a 503 status matches the 5xx check through its fixed prefix followed by
        /// 5.
        /// </summary>
        private static string FormatStartupFailureDetails(Exception ex)
        {
            if (ContainsAccessDenied(ex))
            {
                return "Die lokalen Server-Dateien (Soundset-Cache) konnten nicht erstellt werden.\n\n"
                    + "Zugriff verweigert. Bitte starte das Spiel einmal vollständig neu, schließe andere "
                    + "laufende Instanzen und prüfe, ob Antivirus-Software den Ordner blockiert:\n"
                    + CacheSession.SessionSoundsetsRoot
                    + "\n\nTechnische Details: " + GetInnermostMessage(ex);
            }

            var inner = GetInnermostMessage(ex);
            if (inner.Contains("Spielvariante", StringComparison.OrdinalIgnoreCase)
                || inner.Contains("active-variant", StringComparison.OrdinalIgnoreCase)
                || inner.Contains("Response status code does not indicate success: 5", StringComparison.Ordinal))
            {
                return "Server-Daten konnten nicht geladen werden.\n\n" + inner;
            }

            if (inner.Contains("Session", StringComparison.OrdinalIgnoreCase)
                || inner.Contains("session.php", StringComparison.OrdinalIgnoreCase))
            {
                return "Die Server-Session konnte nicht angelegt werden.\n\n" + inner;
            }

            return inner;
        }

        /// <summary>
        /// Walks the whole inner-exception chain; one UnauthorizedAccessException or an
        /// access-denied text in English or German at any depth is enough.
        /// </summary>
        private static bool ContainsAccessDenied(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is UnauthorizedAccessException)
                    return true;
                var message = current.Message ?? string.Empty;
                if (message.Contains("Access was denied", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Zugriff verweigert", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the last non-blank message down the chain, trimmed. For an outer message A with an
        /// inner message B padded by spaces it returns B; when every message is blank it falls back
        /// to the outer message.
        /// </summary>
        private static string GetInnermostMessage(Exception ex)
        {
            string? deepest = null;
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(current.Message))
                    deepest = current.Message!.Trim();
            }

            return deepest ?? ex.Message;
        }

        /// <summary>
        /// Switches the active soundset during hub navigation.
        /// </summary>
        internal async System.Threading.Tasks.Task ApplyHubSoundsetAsync(string soundsetId)
        {
            if (string.IsNullOrWhiteSpace(soundsetId))
                return;

            try
            {
                if (!LicenseAccessContext.HasValidToken)
                    await new LicenseService().TryRefreshAccessTokenAsync().ConfigureAwait(true);

                EnsureAudioBusInfrastructure();
                var soundsets = _startupSoundsets!;
                var bus = _audioBus!;

                soundsets.ResetInitialization();
                if (!await soundsets.TrySwitchSoundsetAsync(soundsetId).ConfigureAwait(true))
                    await soundsets.InitializeAsync(soundsetId).ConfigureAwait(true);

                if (AudioPlaybackPaths.IsAvailable(soundsets.Resolve("sfx.misc.click")))
                    await bus.WarmupClickAsync().ConfigureAwait(true);

                try
                {
                    Log.AudioInfo("Hub soundset active: {0}", soundsets.SelectedSoundsetId);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _startupSoundsets?.ResetInitialization();
                    Log.AudioError("Hub soundset switch failed (non-fatal)", ex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns at once when no updater runs. Otherwise it shows a progress window and polls
        /// every 250 ms for at most five minutes; step 0 is marked complete even when the deadline
        /// ends the wait.
        /// </summary>
        private static async System.Threading.Tasks.Task WaitForPendingUpdaterAsync()
        {
            if (!WerWirdMillionaer.Infrastructure.Settings.CacheSession.IsUpdaterRunning())
                return;

            LaunchPrepareWindow? prepare = null;
            try
            {
                // The window is created on the dispatcher because the polling loop below continues
                // off the UI thread after ConfigureAwait(false).
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    prepare = LaunchPrepareWindow.ForUpdaterCompletion();
                    prepare.ActivateStep(0);
                    prepare.Show();
                });

                var deadline = DateTime.UtcNow.AddMinutes(5);
                while (WerWirdMillionaer.Infrastructure.Settings.CacheSession.IsUpdaterRunning()
                    && DateTime.UtcNow < deadline)
                {
                    await System.Threading.Tasks.Task.Delay(250).ConfigureAwait(false);
                }

                if (prepare != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        prepare.CompleteStep(0);
                    });
                }
            }
            finally
            {
                if (prepare != null)
                {
                    try
                    {
                        // The window is closed in finally on every path, and a failing close is
                        // ignored.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => prepare.Close());
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// An unfinished presenter task produces a variant timeout message, naming the engine's
        /// active variant key when one is set; a finished one produces the startup sounds message.
        /// </summary>
        private static TimeoutException CreateStartupTimeoutException(
            System.Threading.Tasks.Task presenterInit,
            GameEngine engine)
        {
            if (!presenterInit.IsCompleted)
            {
                var variantKey = engine.ActiveVariant?.Variant?.Key;
                if (!string.IsNullOrWhiteSpace(variantKey))
                    return new TimeoutException("Zeitüberschreitung beim Laden der Spielvariante '" + variantKey + "'.");
                return new TimeoutException("Zeitüberschreitung beim Laden der Spielvariante.");
            }

            return new TimeoutException("Zeitüberschreitung beim Laden der Startup-Sounds.");
        }

        private void EnsureSoundsetManager()
        {
            // Created once and published to the accessor on every call, so the accessor always
            // points at the same manager.
            _startupSoundsets ??= new SoundsetManager();
            SoundsetAccessor.Set(_startupSoundsets);
        }

        private void EnsureGraphicsetManager()
        {
            _startupGraphicsets ??= new GraphicsetManager();
            GraphicsetAccessor.Set(_startupGraphicsets);
        }

        /// <summary>
        /// Needs sound access first, then initialises the graphics pack for the design preset and
        /// waits for its full cache; an empty or absent manifest counts as failure, as does any
        /// exception.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureGameGraphicsReadyAsync(
            string designPreset,
            string? graphicsPackId = null)
        {
            try
            {
                if (!await EnsureSoundAccessAsync().ConfigureAwait(false))
                    return false;

                EnsureGraphicsetManager();
                var graphics = _startupGraphicsets!;
                await graphics.InitializeAsync(graphicsPackId, designPreset).ConfigureAwait(true);
                await graphics.WaitForFullCacheAsync(graphicsPackId, designPreset).ConfigureAwait(true);

                if (graphics.CurrentManifest == null || graphics.CurrentManifest.Files.Count == 0)
                {
                    Log.Error("EnsureGameGraphicsReadyAsync: empty graphic manifest");
                    return false;
                }

                Log.Info("Game graphicset ready: {0}", graphics.SelectedGraphicsetId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("EnsureGameGraphicsReadyAsync failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the bus once over the soundset manager, then on every call enables it at full
        /// master volume and republishes it, so a bus muted or disabled elsewhere is restored.
        /// </summary>
        private void EnsureAudioBusInfrastructure()
        {
            EnsureSoundsetManager();

            if (_audioBus == null)
                _audioBus = new AudioBus(_startupSoundsets) { IsEnabled = true };

            _audioBus.IsEnabled = true;
            _audioBus.SetMasterVolume(1f);
            AudioBusAccessor.Set(_audioBus);
        }

        /// <summary>
        /// A faulted or cancelled task is dropped. A successful task is also dropped when no
        /// soundset manifest is loaded, so the bootstrap retries. A new bootstrap starts whenever
        /// no task is left or the one left has completed; only a bootstrap still running is reused.
        /// </summary>
        internal void BeginStartupAudioBootstrap()
        {
            EnsureAudioBusInfrastructure();
            if (_soundBootstrapTask != null
                && (_soundBootstrapTask.IsFaulted || _soundBootstrapTask.IsCanceled))
            {
                _soundBootstrapTask = null;
            }

            if (_startupSoundsets?.CurrentManifest == null
                && (_soundBootstrapTask?.IsCompletedSuccessfully ?? false))
            {
                _soundBootstrapTask = null;
            }

            if (_soundBootstrapTask == null || _soundBootstrapTask.IsCompleted)
                _soundBootstrapTask = BootstrapStartupSoundsAsync();
        }

        /// <summary>
        /// Starts the bootstrap if needed and waits for it; since the bootstrap logs its own
        /// errors, awaiting does not throw from them.
        /// </summary>
        internal async System.Threading.Tasks.Task EnsureStartupAudioBootstrapCompleteAsync()
        {
            EnsureAudioBusInfrastructure();
            BeginStartupAudioBootstrap();
            if (_soundBootstrapTask != null)
                await _soundBootstrapTask.ConfigureAwait(true);
        }

        /// <summary>
        /// Opening the hub clears the prepare flag and returns a new session number; requests
        /// holding older numbers are then rejected.
        /// </summary>
        internal int BeginShellHubMusicSession()
        {
            _launchPrepareActive = false;
            return System.Threading.Interlocked.Increment(ref _shellHubMusicSession);
        }

        internal int GetShellHubMusicSession() =>
            System.Threading.Volatile.Read(ref _shellHubMusicSession);

        /// <summary>
        /// Launch preparation sets the flag and bumps the counter, so every session handed out
        /// before is now stale.
        /// </summary>
        internal void MarkLaunchPrepareActive()
        {
            _launchPrepareActive = true;
            System.Threading.Interlocked.Increment(ref _shellHubMusicSession);
        }

        /// <summary>
        /// Music may start only outside launch preparation and only for the newest session.
        /// </summary>
        internal bool CanStartShellHubMusic(int session) =>
            !_launchPrepareActive
            && session == System.Threading.Volatile.Read(ref _shellHubMusicSession);

        /// <summary>
        /// The session is checked after the bootstrap and again after the music warmup, because
        /// each await can span a call to MarkLaunchPrepareActive. Music is skipped when disabled in
        /// settings, absent from the manifest or not cached after one load attempt.
        /// </summary>
        internal async System.Threading.Tasks.Task TryStartShellHubMusicAsync(int session)
        {
            try
            {
                await LicenseAccessContext.EnsureValidTokenAsync().ConfigureAwait(true);
                await EnsureStartupAudioBootstrapCompleteAsync().ConfigureAwait(true);
                if (!CanStartShellHubMusic(session))
                    return;
                if (!GameSettingsLoader.MenuMusicEnabled)
                    return;

                if (_startupSoundsets?.HasManifestKey("music.startup") != true)
                {
                    try { Log.AudioWarn("Shell hub music skipped: music.startup missing from manifest"); } catch { }
                    return;
                }

                var activeSoundsetId = ClientBootstrapContext.Current?.ActiveSoundsetId;
                if (!_startupSoundsets.IsKeyCached("music.startup"))
                    await _startupSoundsets.EnsureMenuMusicReadyAsync(
                        string.IsNullOrWhiteSpace(activeSoundsetId) ? null : activeSoundsetId).ConfigureAwait(true);

                if (!_startupSoundsets.IsKeyCached("music.startup"))
                {
                    try { Log.AudioWarn("Shell hub music skipped: music.startup not cached"); } catch { }
                    return;
                }

                await _audioBus!.WarmupStartupMusicAsync().ConfigureAwait(true);
                if (!CanStartShellHubMusic(session))
                    return;
                await KeyBindingConfig.ActivateShellHubMusicAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                try { Log.AudioError("Shell hub music failed", ex); } catch { }
            }
        }

        /// <summary>
        /// At most six tries, stopping early once music plays or the session goes stale. Waits
        /// between tries grow by 250 ms: 350, 600, 850, 1100 and 1350 ms, with no wait after the
        /// last try.
        /// </summary>
        internal async System.Threading.Tasks.Task StartShellHubMusicWithRetryAsync(int session)
        {
            const int maxAttempts = 6;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (!CanStartShellHubMusic(session))
                    return;
                if (GameMenuMusicController.IsPlaying)
                    return;

                await TryStartShellHubMusicAsync(session).ConfigureAwait(true);

                if (GameMenuMusicController.IsPlaying)
                    return;

                if (attempt >= maxAttempts - 1)
                    break;

                try
                {
                    await System.Threading.Tasks.Task.Delay(350 + attempt * 250).ConfigureAwait(true);
                }
                catch
                {
                    return;
                }
            }

            try
            {
                Log.AudioWarn("Shell hub music did not start after retries");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts music once for a current session when nothing is playing; no retries.
        /// </summary>
        internal async System.Threading.Tasks.Task EnsureShellHubMusicPlayingAsync(int session)
        {
            if (!CanStartShellHubMusic(session) || GameMenuMusicController.IsPlaying)
                return;
            await TryStartShellHubMusicAsync(session).ConfigureAwait(true);
        }

        /// <summary>
        /// Handles game keys only while the main window is not active, so keys pressed in another
        /// window still reach host key handling; keys are ignored while the exit prompt is open or
        /// once another handler took them.
        /// </summary>
        private void GlobalKeyDown(object sender, KeyEventArgs e)
        {
            if (GameExitGuard.IsExitPromptOpen)
                return;
            if (e.Handled)
                return;
            if (_activeMainWindow == null)
                return;
            if (!IsGlobalGameKey(e.Key))
                return;

            if (!_activeMainWindow.IsActive)
            {
                try
                {
                    var inputsEnabled = GamePresenterAccessor.TryGet()?.InputsEnabled ?? false;
                    if (KeyBindingConfig.HandleHostKey(e, inputsEnabled))
                        e.Handled = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Sees key-downs before routing. It acts only on first presses of game keys while the main
        /// window is active but keyboard focus is not inside it, and marks the event handled when
        /// host handling consumed it.
        /// </summary>
        private void GamePreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            if (GameExitGuard.IsExitPromptOpen)
                return;
            if (_activeMainWindow == null)
                return;
            if (e.StagingItem.Input.RoutedEvent != Keyboard.KeyDownEvent)
                return;

            if (e.StagingItem.Input is not KeyEventArgs keyArgs)
                return;
            if (keyArgs.IsRepeat || keyArgs.Handled)
                return;
            if (!IsGlobalGameKey(keyArgs.Key))
                return;

            if (!_activeMainWindow.IsActive)
                return;

            if (_activeMainWindow.IsActive && _activeMainWindow.IsKeyboardFocusWithin)
                return;

            try
            {
                var inputsEnabled = GamePresenterAccessor.TryGet()?.InputsEnabled ?? false;
                if (KeyBindingConfig.HandleHostKey(keyArgs, inputsEnabled))
                    keyArgs.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Only these keys are routed globally; every other key is left to normal WPF routing.
        /// </summary>
        private static bool IsGlobalGameKey(Key key)
        {
            return key == Key.A || key == Key.B || key == Key.C
                || key == Key.D || key == Key.Enter || key == Key.Space
                || key == Key.S || key == Key.I || key == Key.Q || key == Key.W
                || key == Key.G || key == Key.F1 || key == Key.F2 || key == Key.F3 || key == Key.F4;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            var presenter = GamePresenterAccessor.TryGet();
            // A server session with a positive id is ended with a blocking wait of at most three
            // seconds, matching the token's timeout; failures are ignored so exit continues.
            if (presenter != null && presenter.IsServerSession && presenter.CurrentSessionId > 0)
            {
                try
                {
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                    new ApiSessionRepository().EndSessionAsync(
                        presenter.CurrentSessionId, cts.Token).Wait(3000);
                }
                catch { }
            }

            // Each cleanup step has its own try, so one failing step does not skip the rest.
            try { AudioBusAccessor.Get().Dispose(); } catch { }

            try { Log.Info("App exit. Code={0}", e.ApplicationExitCode); } catch { }

            try { CacheSession.CleanupEverything(); } catch { }
            try { LicenseAccessContext.Clear(); } catch { }
            try { LicenseSessionContext.Clear(); } catch { }
            try { ServerOriginStore.Clear(); } catch { }
            try { ClientBootstrapContext.Clear(); } catch { }
            try { SessionVariantContext.Clear(); } catch { }
            try { InputManager.Current.PreProcessInput -= GamePreProcessInput; } catch { }
            base.OnExit(e);
        }

        /// <summary>
        /// Satellite windows are shown without taking activation or focus, so key focus stays on
        /// the main game window.
        /// </summary>
        private static void PrepareNonInteractiveWindow(Window w)
        {
            w.ShowActivated = false;
            w.Focusable = false;
            w.IsTabStop = false;
            _ = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            WindowFocusHelper.EnableNoActivate(w);
        }

        /// <summary>
        /// In multiplayer all three windows are shown maximized with the host activated. Otherwise
        /// the main window is shown first and the others follow at ApplicationIdle priority; errors
        /// in that deferred part are only logged, while errors before it are logged and rethrown.
        /// </summary>
        private static void ShowGameWindows(Window mainGameWindow, Host host, Contestant contestant, Audience audience)
        {
            try
            {
                if (host != null)
                {
                    host.Show();
                    host.WindowState = WindowState.Maximized;
                    WindowFocusHelper.ActivateInitial(host);

                    contestant.Show();
                    contestant.WindowState = WindowState.Maximized;

                    audience.Show();
                    audience.WindowState = WindowState.Maximized;
                }
                else
                {
                    mainGameWindow.Show();
                    mainGameWindow.WindowState = WindowState.Maximized;
                }

                mainGameWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (host == null)
                        {
                            if (mainGameWindow != contestant)
                            {
                                contestant.Show();
                                audience.Show();
                                contestant.WindowState = WindowState.Maximized;
                                audience.WindowState = WindowState.Maximized;
                            }
                            else
                            {
                                audience.Show();
                                audience.WindowState = WindowState.Maximized;
                            }
                        }

                        // The theme is applied to all boards after every window exists, then the
                        // main window is activated again so it ends up with focus.
                        KeyBindingConfig.ApplyThemeToAllBoards();
                        WindowFocusHelper.ActivateInitial(mainGameWindow);
                        Log.Info("Satellite game windows shown.");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Satellite window show failed", ex);
                    }
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                Log.Error("Main game window show failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Tokens from the bootstrap context are applied only when there is at least one; any error
        /// is ignored.
        /// </summary>
        private static void TryApplyServerDesignFromBootstrap()
        {
            try
            {
                var boot = ClientBootstrapContext.Current;
                var tokens = boot?.DesignTokens;
                if (tokens != null && tokens.Count > 0)
                    GameThemeContext.Apply(boot!.DesignPreset, boot.DesignTokens);
            }
            catch { }
        }

        /// <summary>
        /// Logs first, then shows the message with at most one level of inner message; a failing
        /// message box is ignored.
        /// </summary>
        private static void ShowFatalStartupError(string title, Exception ex)
        {
            WriteCrashLog(title, ex);
            try
            {
                var message = ex.Message;
                if (ex.InnerException != null)
                    message += "\n\n" + ex.InnerException.Message;
                MessageBox.Show(
                    $"{title}:\n\n{message}",
                    "Wer wird Millionär 2026 Edition",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch { }
        }

        /// <summary>
        /// Writes a timestamped, versioned block with the full exception chain, then logs the
        /// exception again with its title; each write fails silently on its own.
        /// </summary>
        private static void WriteCrashLog(string title, Exception ex)
        {
            try
            {
                var version = typeof(App).Assembly.GetName().Version;
                var text =
                    $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} {title} — Build {version} ==={Environment.NewLine}" +
                    FormatExceptionChain(ex);
                Log.Error(text);
            }
            catch { }
            try { Log.Error(title, ex); } catch { }
        }

        /// <summary>
        /// Appends each exception in the chain, with numbered separators from the first inner one
        /// on; for example an outer exception with one inner one gives the outer text, the
        /// separator numbered 1, then the inner text. XAML parse errors with a line number also get
        /// line, position and base URI.
        /// </summary>
        private static string FormatExceptionChain(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            var depth = 0;

            for (var current = ex; current != null; current = current.InnerException)
            {
                if (depth > 0)
                    sb.AppendLine($" --- inner exception #{depth} ---");

                sb.AppendLine(current.ToString());

                if (current is System.Windows.Markup.XamlParseException xaml && xaml.LineNumber > 0)
                {
                    sb.AppendLine(
                        $"XAML line {xaml.LineNumber}, position {xaml.LinePosition}, " +
                        $"baseUri={xaml.BaseUri}");
                }

                depth++;
            }

            return sb.ToString();
        }
    }
}
