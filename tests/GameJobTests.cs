/*
 * These tests run the game on the money ladder through a StableGamePresenter wrapping a GameEngine
 * that follows the server, sending intents such as "next", "lock_answer", "lifeline", "rules" and
 * "stop". They check what the presenter accepts, the recorded view calls and the orchestrator's
 * LastState. StartGameAsync is the usual setup, and CorrectLetter reads the answer from the
 * question text, so the tests never need to know the question set. Some tests set static hooks
 * (AppWindows.Audience, KeyBindingConfig, FastestFingerControllerAccessor, AudioBusAccessor,
 * ServerAudioCommandExecutor.OnAudioKeyPlayed); only the audience window and the audio hook are
 * reset afterwards.
 */
using System.Text.RegularExpressions;
using System.Windows.Input;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Domain.Game;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Infrastructure.Soundsets;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Tests.Support;
using WerWirdMillionaer.Utils;
using Xunit;

namespace WerWirdMillionaer.Tests;

/// <summary>The game on the money ladder, as App joins it: GameEngine + StableGamePresenter following the server.</summary>
public class GameJobTests : ServerTestBase
{
    /// <summary>
    /// View is handed to the presenter and Log records every call made on it, queried by name
    /// prefix (Saw), as text (Calls) or with arguments (Received).
    /// </summary>
    private readonly (IGameView View, RecordingView Log) _view = RecordingView.Create();
    /// <summary>
    /// Assigned by StartGameAsync or directly by a test before any use.
    /// </summary>
    private StableGamePresenter _presenter = null!;

    private async Task StartGameAsync()
    {
        // Without this token InitializeAsync throws, as Game_RefusedWithoutLicenceToken shows.
        GrantLicenceTokenForTest();
        // An hour-long poll interval keeps the presenter from syncing on its own during a test, so
        // state changes come only from intents and the explicit SyncAsync calls.
        _presenter = new StableGamePresenter(_view.View, new GameEngine(new ApiGameVariantRepository())) { PollInterval = TimeSpan.FromHours(1) };
        await _presenter.InitializeAsync();
        // Eight accepted "next" steps bring the game to the first ladder question, the one that
        // can then be locked at LevelIndex 0.
        for (var step = 0; step < 3 + 5; step++)
            Assert.True(await _presenter.SendIntentAsync("next"));
    }

    /// <summary>Works out the sum the question asks for and finds the answer holding it.</summary>
    private string CorrectLetter(bool wrong = false)
    {
        var q = _presenter.Orchestrator.LastState!.Question;
        // The question text must hold "a + b". For "12 + 30" the sum is "42"; if q.C is "42",
        // index 2 gives "C", and with wrong set (2 + 1) % 4 gives "D", while an index of 3 wraps
        // to "A".
        var m = Regex.Match(q.Text, @"(\d+) \+ (\d+)");
        var sum = (int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value)).ToString();
        var answers = new[] { q.A, q.B, q.C, q.D };
        var index = Array.IndexOf(answers, sum);
        return "ABCD"[wrong ? (index + 1) % 4 : index].ToString();
    }

    /// <summary>
    /// Returns whether the presenter accepted the lock, with the letter under the key "answer".
    /// </summary>
    private Task<bool> Lock(string letter) =>
        _presenter.SendIntentAsync("lock_answer", new Dictionary<string, object?> { ["answer"] = letter });

    [Fact]
    public async Task Game_RefusedWithoutLicenceToken()
    {
        // The licence token is not granted here, so initialization must fail.
        var engine = new GameEngine(new ApiGameVariantRepository());
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.InitializeAsync());
        // A failed initialization leaves no server session behind.
        Assert.False(engine.IsServerSession);
    }

    [Fact]
    public async Task CorrectAnswer_ClimbsTheLadder()
    {
        await StartGameAsync();
        Assert.True(_view.Log.Saw("ConfigureMoneyLadder"));
        Assert.True(_view.Log.Saw("BindQuestion"));

        Assert.True(await Lock(CorrectLetter()));
        Assert.True(await _presenter.SendIntentAsync("next"));
        var state = _presenter.Orchestrator.LastState!;
        Assert.Equal(state.LockedAnswer, state.CorrectAnswer);
        Assert.True(_view.Log.Saw("RevealCorrectAnswer"));
        Assert.False(_view.Log.Saw("RevealWrongAnswer"));
        // The first correct answer is worth 50.
        Assert.Equal(50, state.PayoutAmount);

        // "rules" is accepted right after the reveal. Leaving it with "next" restores the normal
        // layout and stays on level 0; only the following "next" moves to level 1.
        Assert.True(await _presenter.SendIntentAsync("rules"));
        Assert.Equal("rules", _presenter.Orchestrator.LastState!.Phase);
        Assert.True(_view.Log.Saw("SetRulesModeLayout(True)"));
        Assert.True(await _presenter.SendIntentAsync("next"));
        // Last with the prefix takes the most recent layout switch, so earlier True calls don't
        // satisfy the check.
        Assert.Equal("SetRulesModeLayout(False)", _view.Log.Calls.Last(c => c.StartsWith("SetRulesModeLayout", StringComparison.Ordinal)));
        Assert.Equal(0, _presenter.Orchestrator.LastState!.LevelIndex);

        Assert.True(await _presenter.SendIntentAsync("next"));
        Assert.Equal(1, _presenter.Orchestrator.LastState!.LevelIndex);
    }

    [Fact]
    public async Task WrongAnswer_EndsTheGameWithoutPayout()
    {
        await StartGameAsync();
        // Snapshot of the state before the lock, applied again once the game is over.
        var beforeLock = _presenter.Orchestrator.LastState!;
        Assert.True(await Lock(CorrectLetter(wrong: true)));
        Assert.True(await _presenter.SendIntentAsync("next"));
        // The assertions below still expect game over after this, so applying an older snapshot
        // must not roll the game back to the open question.
        await _presenter.Orchestrator.ApplyStateAsync(beforeLock);

        var state = _presenter.Orchestrator.LastState!;
        Assert.Equal("gameover", state.Screen);
        Assert.Equal(0, state.PayoutAmount);
        Assert.True(_view.Log.Saw("RevealWrongAnswer"));
        Assert.True(_view.Log.Saw("ShowGameOver"));
        // Once the game is over, locking is refused.
        Assert.False(await Lock(CorrectLetter()));
    }

    [Fact]
    public async Task WalkAway_KeepsTheLastWonAmount_AndTheClosingPaysItOut()
    {
        await StartGameAsync();
        Assert.True(await Lock(CorrectLetter()));
        Assert.True(await _presenter.SendIntentAsync("next"));
        // After a reveal, six "next" steps reach the next question, the same count the ad break
        // test uses per level.
        for (var step = 0; step < 6; step++)
            Assert.True(await _presenter.SendIntentAsync("next"));

        // Walking away on the second question keeps the 50 already won.
        Assert.True(await _presenter.SendIntentAsync("stop"));
        var state = _presenter.Orchestrator.LastState!;
        Assert.Equal("gameover", state.Screen);
        Assert.Equal(50, state.PayoutAmount);

        // The recording window stands in as the audience window for the three closing steps and is
        // cleared afterwards so later tests don't write to it.
        var audience = new RecordingWindow();
        AppWindows.Audience = audience;
        for (var step = 0; step < 3; step++)
            Assert.True(await _presenter.SendIntentAsync("next"));
        AppWindows.Audience = null;
        Assert.True(_view.Log.Saw("ShowClosingBlackScreen"));
        // The closing runs black screen, payout for the candidate, black screen, in that order.
        Assert.Equal(new[] { "ShowClosingBlackScreen()", "ShowClosingPayoutForCandidate(Kandidat,50 €)", "ShowClosingBlackScreen()" },
            audience.Calls.Where(c => c.StartsWith("ShowClosing", StringComparison.Ordinal)));
        // After the closing no further "next" is accepted.
        Assert.False(await _presenter.SendIntentAsync("next"));
    }

    [Fact]
    public async Task Inputs_AreRefusedOutOfTurn()
    {
        GrantLicenceTokenForTest();
        _presenter = new StableGamePresenter(_view.View, new GameEngine(new ApiGameVariantRepository())) { PollInterval = TimeSpan.FromHours(1) };
        await _presenter.InitializeAsync();
        // Only one "next" is sent, so no question is open and the lock must be refused with an
        // error that is stored and shown.
        Assert.True(await _presenter.SendIntentAsync("next"));

        Assert.False(await Lock("A"));
        Assert.NotNull(_presenter.Orchestrator.LastIntentError);
        Assert.True(_view.Log.Saw("ShowError"));
    }

    [Fact]
    public async Task FiftyFifty_RemovesTwoWrongAnswers_AndIsRefusedTheSecondTime()
    {
        await StartGameAsync();
        // Lifeline slot 0 holds the fifty-fifty code.
        var code = _presenter.GetLifelineCode(0);
        Assert.Equal("FIFTYFIFTY", code);
        var lifeline = new Dictionary<string, object?> { ["lifeline"] = code };

        Assert.True(await _presenter.SendIntentAsync("lifeline", lifeline));
        var eliminated = _presenter.Orchestrator.LastState!.EliminatedAnswers;
        Assert.Equal(2, eliminated.Length);
        // Eliminated entries are answer indices 0 to 3, so the correct letter is turned into its
        // index before checking.
        Assert.DoesNotContain("ABCD".IndexOf(CorrectLetter(), StringComparison.Ordinal), eliminated);
        Assert.True(_view.Log.Saw("SetLifelineUsed(FIFTYFIFTY"));

        // A second use is refused, and the server's message becomes LastIntentError.
        Assert.False(await _presenter.SendIntentAsync("lifeline", lifeline));
        Assert.Equal("Joker bereits verwendet.", _presenter.Orchestrator.LastIntentError);
    }

    [Fact]
    public async Task AudienceAndPhone_ShowTheServersComputedHelp()
    {
        await StartGameAsync();
        var correct = CorrectLetter();

        Assert.True(await _presenter.SendIntentAsync("lifeline", new Dictionary<string, object?> { ["lifeline"] = "AUDIENCE" }));
        // Single also requires that FinalizeAudienceResult was called exactly once.
        var finalize = (AudienceResult)_view.Log.Received.Single(c => c.Name == "FinalizeAudienceResult").Args[0]!;
        Assert.Equal(100, finalize.Percents.Sum());
        // The largest share must fall on the correct answer's index.
        Assert.Equal("ABCD".IndexOf(correct, StringComparison.Ordinal), Array.IndexOf(finalize.Percents, finalize.Percents.Max()));
        Assert.Equal("Die Mehrheit des Publikums stimmt für " + correct + ".", AudienceLifelineUiCoordinator.Instance.PendingVoterHint);

        Assert.True(await _presenter.SendIntentAsync("lifeline", new Dictionary<string, object?> { ["lifeline"] = "PHONE" }));
        Assert.True(_view.Log.Saw("SpeakPhone"));
        // The phone help's text comes from the JSON payload's "message" property.
        Assert.Contains("sicher: " + correct, _presenter.Orchestrator.LastState!.LifelinePayload!.Value.GetProperty("message").GetString());
    }

    [Fact]
    public async Task FastestFinger_TheBoardsShowTheRound_TheTypedOrderWins_AndTheRoundTakesOneAnswer()
    {
        GrantLicenceTokenForTest();
        var audience = new GameBoard();
        var contestant = new GameBoard();
        KeyBindingConfig.AudienceBoard = audience;
        KeyBindingConfig.ContestantBoard = contestant;
        // The controller types on the contestant board, and the audience board records what is
        // shown to the audience.
        KeyBindingConfig.FastestFingerApi = new FastestFingerApi();
        var controller = new FastestFingerController(contestant);
        FastestFingerControllerAccessor.Set(controller);
        _presenter = new StableGamePresenter(_view.View, new GameEngine(new ApiGameVariantRepository())) { PollInterval = TimeSpan.FromHours(1) };
        await _presenter.InitializeAsync();
        // After initialization, two "next" steps open the fastest-finger round.
        Assert.True(await _presenter.SendIntentAsync("next"));
        Assert.True(await _presenter.SendIntentAsync("next"));

        var q = _presenter.Orchestrator.LastState!.FfQuestion!;
        Assert.Equal(new[] { "ShowFastestFingerBoardShellFull", "ShowFastestFingerQuestionOnly(" + q.Frage + ")", "ShowFastestFingerAnswersHostView" }, audience.Calls);
        // The answers are numbers, and the correct order sorts them ascending. For A=30, B=10,
        // C=20, D=40 the order is "BCAD".
        var values = new[] { q.A, q.B, q.C, q.D }.Select(int.Parse).ToArray();
        var order = string.Concat(Enumerable.Range(0, 4).OrderBy(i => values[i]).Select(i => "ABCD"[i]));
        controller.HandleKey(Enum.Parse<Key>(order[..1]));
        // A forced sync after the first key checks that a state refresh doesn't wipe the input:
        // the status text must still show all four letters.
        await _presenter.Orchestrator.SyncAsync(true);
        foreach (var letter in order[1..])
            controller.HandleKey(Enum.Parse<Key>(letter.ToString()));
        Assert.Equal(order, contestant.FFStatusText.Text);
        // Enter submits the typed order.
        controller.HandleKey(Key.Enter);

        // The winner is decided asynchronously, so this polls for up to 40 × 50 ms, about two
        // seconds.
        for (var wait = 0; wait < 40 && _presenter.Orchestrator.LastState!.FfHasWinner != true; wait++)
        {
            await Task.Delay(50);
            await _presenter.Orchestrator.SyncAsync();
        }
        Assert.Equal(order, _presenter.Orchestrator.LastState!.FfResult!.CorrectOrder);
        Assert.Contains("ShowFastestFingerWinner(" + order + ")", audience.Calls);
        // Another forced sync must not show the winner a second time.
        await _presenter.Orchestrator.SyncAsync(true);
        Assert.Single(audience.Calls, c => c.StartsWith("ShowFastestFingerWinner", StringComparison.Ordinal));
        // The round takes one answer, so a second submission for the same session is refused.
        Assert.False(await new FastestFingerApi().SubmitOrderAsync(_presenter.CurrentSessionId, order));
    }

    [Fact]
    public async Task ServerAudioCommands_PlayTheRevealSoundTheServerNames()
    {
        var played = new List<string>();
        AudioBusAccessor.Set(new AudioBus(new SoundsetManager()) { IsEnabled = false });
        // The hook records each audio key the server commands play, and the lock is needed because
        // keys may be added from another thread.
        ServerAudioCommandExecutor.OnAudioKeyPlayed = key => { lock (played) played.Add(key); };
        await StartGameAsync();

        Assert.True(await Lock(CorrectLetter()));
        Assert.True(await _presenter.SendIntentAsync("next"));
        // Audio commands arrive asynchronously, so this waits up to about two seconds for the
        // reveal sound.
        for (var wait = 0; wait < 40 && !played.Contains("sfx.question.correct.level_1"); wait++)
            await Task.Delay(50);
        ServerAudioCommandExecutor.OnAudioKeyPlayed = null;
        // Exactly one key was played across the start, the lock and the reveal.
        Assert.Equal(new[] { "sfx.question.correct.level_1" }, played);
    }

    [Fact]
    public async Task AdBreak_AfterTheFirstSafetyLevel_PromptsTheHost_CountsDownOnStage_ThenTheGameGoesOn()
    {
        await StartGameAsync();
        for (var level = 0; level < 5; level++)
        {
            Assert.True(await Lock(CorrectLetter()));
            Assert.True(await _presenter.SendIntentAsync("next"));
            // For the first four levels, six steps lead to the next question. After the fifth
            // reveal the loop stops, so the next "next" enters the ad break.
            for (var step = 0; level < 4 && step < 6; step++)
                Assert.True(await _presenter.SendIntentAsync("next"));
        }

        Assert.True(await _presenter.SendIntentAsync("next"));
        Assert.True(_presenter.Orchestrator.LastState!.AdBreakBlocking);
        // The host is prompted about the break after 500, and the stage countdown starts at 60.
        Assert.Equal("Werbepause nach 500 €.", _presenter.HostOverlay.AdPrompt);
        Assert.True(_view.Log.Saw("ShowAdBreakCountdown(60)"));
        // Stages 2 to 4 each need one "next" to end the break.
        for (var stage = 2; stage <= 4; stage++)
            Assert.True(await _presenter.SendIntentAsync("next"));

        Assert.Null(_presenter.HostOverlay.AdPrompt);
        // The last countdown call is either hiding it or showing zero.
        Assert.Matches(@"^(HideAdBreakCountdown\(\)|ShowAdBreakCountdown\(0\))$", _view.Log.Calls.Last(c => c.Contains("AdBreakCountdown", StringComparison.Ordinal)));
        // After the break the game goes on to the sixth question, index 5.
        Assert.Equal(5, _presenter.Orchestrator.LastState!.LevelIndex);
    }
}
