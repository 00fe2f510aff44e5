using System;
using System.Threading.Tasks;
using WerWirdMillionaer.Domain.Game;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Presentation;

/// <summary>
/// Zentraler Presenter des Spiels: verbindet die GameEngine mit der IGameView
/// (Frage, Geldleiter, Joker) und hält den Host-Overlay-Zustand.
/// </summary>
public sealed class StableGamePresenter
{
    private readonly IGameView _view;
    private readonly GameEngine _engine;
    /// <summary>Kandidat des Intros; bleibt für den Intro-Cue des Hosts erhalten, auch wenn das Overlay ausgeblendet ist.</summary>
    private ContestantInfo? _introContestant;
    private bool _contestantShown;
    private readonly FastestFingerFlow _fastestFinger;
    private readonly ClosingFlow _closing = new();
    private string? _lastScreen;

    public StableGamePresenter(IGameView view, GameEngine engine)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Orchestrator = new ServerGameOrchestrator(view, engine);
        Orchestrator.SetAdBreakUiHandler(new AdBreak.AdBreakFlow(view, HostOverlay).SyncFromServerState);
        _fastestFinger = new FastestFingerFlow(HostOverlay.SetHint, HostOverlay.ClearHint);
        Orchestrator.OnGateSensitiveStateMerged = ApplyServerFlows;
    }

    /// <summary>Folgt dem Spielzustand des Servers und schickt die Host-Eingaben dorthin.</summary>
    public ServerGameOrchestrator Orchestrator { get; }

    /// <summary>Abstand der Zustandsabfragen an den Server.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Bereits gestartete Engine-Initialisierung (Preload), wird in InitializeAsync abgewartet.</summary>
    public Task? PendingEngineInitTask { get; set; }
    public int? PreferredVariantId { get; set; }
    public HostOverlayState HostOverlay { get; } = new HostOverlayState();
    public TutorialHintController? TutorialHints { get; set; }
    public bool InputsEnabled { get; private set; }
    public bool IsServerSession => _engine.IsServerSession;
    public int CurrentSessionId => _engine.CurrentSessionId;

    public async Task InitializeAsync()
    {
        InputsEnabled = false;
        // Preload abwarten; ohne Preload die Engine selbst initialisieren.
        if (PendingEngineInitTask != null)
            await PendingEngineInitTask.ConfigureAwait(true);
        else
            await _engine.InitializeAsync(PreferredVariantId).ConfigureAwait(true);

        _view.ConfigureMoneyLadder(_engine.MoneyLadder);
        _view.ConfigureLifelines(_engine.VariantLifelines);
        _view.HighlightMoneyLadderLevel(_engine.CurrentLevelIndex);
        if (_engine.CurrentQuestion != null)
            _view.BindQuestion(_engine.CurrentQuestion, _engine.CurrentLevelIndex);
        else
            _view.ShowQuestionBoardEmpty();
        await Orchestrator.SyncAsync(true).ConfigureAwait(true);
        _ = PollAsync(CancellationToken.None);
        InputsEnabled = true;
    }

    /// <summary>Schickt eine Host-Eingabe an die Server-Session; der neue Zustand wird sofort angewendet.</summary>
    public Task<bool> SendIntentAsync(string intent, IReadOnlyDictionary<string, object?>? payload = null) =>
        Orchestrator.SendIntentAsync(intent, payload);

    /// <summary>Joker-Code an Position <paramref name="index"/> der Variante, sonst null.</summary>
    public string? GetLifelineCode(int index)
    {
        var lifelines = _engine.VariantLifelines;
        return lifelines != null && index >= 0 && index < lifelines.Length ? lifelines[index].LifelineCode : null;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                await Orchestrator.SyncAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Error("Spielzustand konnte nicht abgeglichen werden.", ex);
            }
        }
    }

    /// <summary>Abläufe, die dem Serverzustand folgen; beim Wechsel ins Menü beginnen sie neu.</summary>
    private void ApplyServerFlows(ServerGameState state)
    {
        if (state.Screen == "menu" && _lastScreen != "menu")
        {
            _fastestFinger.Reset();
            _closing.Reset();
        }
        _lastScreen = state.Screen;
        _fastestFinger.SyncFromServerState(state);
        _closing.SyncFromServerState(state);
        // Eine offene Auswahlrunde nimmt die getippte Reihenfolge des Kandidaten an.
        if (string.Equals(state.Phase, "fastest_finger", StringComparison.OrdinalIgnoreCase) && state.FfStage >= 1)
            FastestFingerControllerAccessor.TryGet()?.BeginListening(state.FfSession, CurrentSessionId);
    }

    public void LockVariantAtLightsDown() => _engine.LockVariantAtLightsDown();

    public string? GetActiveVariantKey() => _engine.ActiveVariant?.Variant?.Key;

    public Task ShowContestantDuringIntroAsync() =>
        _introContestant == null ? Task.CompletedTask : ShowContestantDuringIntroAsync(_introContestant, false, null, false);

    /// <summary>
    /// Zeigt den Kandidaten (Name, Ort) als Overlay-Erklärung am Host während des Intros.
    /// </summary>
    public Task ShowContestantDuringIntroAsync(ContestantInfo info, bool speak, string? note, bool persistent)
    {
        if (info == null)
            return Task.CompletedTask;
        _introContestant = info;
        _contestantShown = true;
        var text = string.IsNullOrWhiteSpace(info.City) ? info.Name : info.Name + " (" + info.City + ")";
        if (!string.IsNullOrWhiteSpace(note))
            text += "\n" + note;
        HostOverlay.SetExplanation(text);
        return Task.CompletedTask;
    }

    public void HideContestantOverlayIfShown()
    {
        if (!_contestantShown)
            return;
        _contestantShown = false;
        HostOverlay.ClearExplanation();
    }
}
