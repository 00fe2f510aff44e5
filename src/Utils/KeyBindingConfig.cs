using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.UI;

namespace WerWirdMillionaer.Utils;

/// <summary>
/// Tastensteuerung des Hosts: leitet die Spieltasten an die laufende Server-Session weiter
/// (A–D einloggen, Enter/Leertaste weiter, S aufhören, F1–F4 Joker) und startet mit I, W, G
/// den Host-Ablauf (Intro, Auftritt, Hotseat) sowie mit Q den Regelmodus.
/// Hält außerdem die Spielbretter der drei Fenster für die Abläufe, die sie brauchen.
/// </summary>
public static class KeyBindingConfig
{
    private static GameBoard? _hostBoard;
    private static GameBoard? _contestantBoard;
    private static GameBoard? _audienceBoard;
    private static bool _startupReady;
    private static bool _multiplayerMode;
    private static bool _remoteCandidateMode;
    private static bool _remoteFfPollAllowed;
    private static FastestFingerApi? _fastestFingerApi;
    private static TutorialHintController? _tutorialHints;
    private static AudioDirector? _director;

    /// <summary>True, solange der Host-Ablauf nach dem Intro auf den Auftritt wartet.</summary>
    public static bool HostIsInPre => _director?.HostIsInPre == true;

    public static void SetStartupReady(bool ready) => _startupReady = ready;
    public static void SetMultiplayerMode(bool multiplayer) => _multiplayerMode = multiplayer;
    public static void SetRemoteCandidateMode(bool remoteCandidate) => _remoteCandidateMode = remoteCandidate;
    public static void SetRemoteFfPollAllowed(bool allowed) => _remoteFfPollAllowed = allowed;
    public static void SetFastestFingerApi(FastestFingerApi api) => _fastestFingerApi = api;
    public static FastestFingerApi? FastestFingerApi => _fastestFingerApi;
    public static void SetTutorialHintController(TutorialHintController controller) => _tutorialHints = controller;

    public static void SetHostBoard(GameBoard board) => _hostBoard = board;
    public static void SetContestantBoard(GameBoard board) => _contestantBoard = board;
    public static void SetAudienceBoard(GameBoard board) => _audienceBoard = board;
    public static GameBoard? GetHostBoard() => _hostBoard;
    public static GameBoard? GetContestantBoard() => _contestantBoard;
    public static GameBoard? GetAudienceBoard() => _audienceBoard;

    /// <summary>Legt den Host-Ablauf mit der lizenzbezogenen Ansage an.</summary>
    public static void InitHostAnnouncement(string licenseSerial) =>
        _director = new AudioDirector(AudioBusAccessor.Get(), new HostAnnouncementService(licenseSerial));

    public static Task ActivateShellHubMusicAsync() => GameMenuMusicController.EnsurePlayingAsync();

    public static void ApplyThemeToAllBoards()
    {
        foreach (var board in new[] { _hostBoard, _contestantBoard, _audienceBoard })
        {
            if (board != null)
                GameThemeApplier.ApplyToBoard(board);
        }
    }

    /// <summary>
    /// Verarbeitet eine Host-Taste. Liefert true, wenn die Taste verbraucht wurde.
    /// Vor dem Start, ohne freigegebene Eingaben und im Remote-Kandidatenmodus bleibt sie liegen.
    /// </summary>
    public static bool HandleHostKey(KeyEventArgs e, bool inputsEnabled)
    {
        if (e == null || e.IsRepeat || !_startupReady || !inputsEnabled || _remoteCandidateMode)
            return false;
        var presenter = GamePresenterAccessor.TryGet();
        if (presenter == null)
            return false;

        switch (e.Key)
        {
            case Key.A:
            case Key.B:
            case Key.C:
            case Key.D:
                _tutorialHints?.OnAnswerSelected();
                return Send(presenter, "lock_answer", new Dictionary<string, object?> { ["answer"] = e.Key.ToString() });
            case Key.Enter:
            case Key.Space:
                return Send(presenter, "next", null);
            case Key.S:
                _tutorialHints?.OnCandidateStopRequested();
                return Send(presenter, "stop", null);
            case Key.F1:
            case Key.F2:
            case Key.F3:
            case Key.F4:
                var index = e.Key - Key.F1;
                var code = presenter.GetLifelineCode(index);
                if (code == null)
                    return false;
                _tutorialHints?.OnJokerUsed(code);
                return Send(presenter, "lifeline", new Dictionary<string, object?> { ["lifeline"] = code });
            case Key.Q:
                _tutorialHints?.OnRulesModeEntered();
                return Send(presenter, "rules", null);
            case Key.I:
                _tutorialHints?.OnIntroStarted();
                return Run(_director?.StartHostIntroAsync());
            case Key.W:
                _tutorialHints?.OnEntranceTriggered();
                return Run(_director?.TriggerHostEntranceAsync());
            case Key.G:
                _tutorialHints?.OnHotseatIntroStarted();
                return Run(_director?.PlayHotseatIntroAsync());
        }

        return false;
    }

    /// <summary>
    /// Getippter Text wird nur als Antwort verbraucht, wenn eine Moderatorenempfehlung darauf wartet;
    /// der Client zeigt keine solche Rückfrage, daher bleibt der Text liegen.
    /// </summary>
    public static bool TryHandleModeratorHintReplyText(string text) => false;

    private static bool Send(Presentation.StableGamePresenter presenter, string intent, IReadOnlyDictionary<string, object?>? payload)
    {
        _ = presenter.SendIntentAsync(intent, payload);
        return true;
    }

    private static bool Run(Task? flow)
    {
        if (flow == null)
            return false;
        _ = flow.ContinueWith(t => Log.Error("Host-Ablauf fehlgeschlagen.", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        return true;
    }
}
