/*
 * GameBoard is a plain renderer stand-in written from its callers: question, answers A-D, money
 * ladder, lifelines and overlays are simple TextBlocks/Borders whose text, visibility and
 * highlight are set directly, without animation, speech or video playback. Its members may be
 * called from any thread; they run on the board's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.FastestFinger;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Controls;

/// <summary>
/// Records which message or countdown overlay was shown last. Each hide member then clears only its
/// own kind: HideLifelineOverlay resets GenericMessage and PhoneText, HidePhoneAnswerCountdown
/// resets PhoneCountdown, and HideAllOverlays resets any kind.
/// </summary>
internal enum BoardOverlayKind
{
    None,
    GenericMessage,
    PhoneText,
    PhoneCountdown
}

/// <summary>Spielbrett eines Fensters (Frage, Antworten, Geldleiter, Joker, Einblendungen).</summary>
public partial class GameBoard : UserControl
{
    public GameBoard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Frozen brushes are read-only, so one instance can be shared by every board and used from any
    /// thread. Answers return to this default brush on every bind, reset and empty board.
    /// </summary>
    private static readonly Brush AnswerDefaultBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x0A, 0x1A, 0x4A)));
    /// <summary>
    /// The locked, correct and wrong brushes overwrite the border background directly, so for a
    /// given index the last of MarkAnswerLocked, RevealCorrectAnswer and RevealWrongAnswer wins.
    /// </summary>
    private static readonly Brush AnswerLockedBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23)));
    private static readonly Brush AnswerCorrectBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43)));
    private static readonly Brush AnswerWrongBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)));

    /// <summary>
    /// Set by ConfigureMoneyLadder and never null. GetLevelAmountText looks up display text, amount
    /// and currency here.
    /// </summary>
    private MoneyLadderLevel[] _ladder = Array.Empty<MoneyLadderLevel>();
    /// <summary>
    /// Step 0 hides everything, 1 shows the question, and 2 to 5 add one answer each. Larger values
    /// act like 5.
    /// </summary>
    private int _revealStep;
    /// <summary>
    /// Answer indices 0 to 3 that ApplyRevealState hides whatever the reveal step. Binding,
    /// resetting or emptying the board clears them.
    /// </summary>
    private readonly HashSet<int> _eliminated = new();
    private BoardOverlayKind _overlayKind = BoardOverlayKind.None;
    /// <summary>
    /// Remembered from ShowAudiencePanel; later bar updates show the voter count only while this is
    /// true.
    /// </summary>
    private bool _audiencePanelOnHost;
    /// <summary>
    /// Last payload from SyncPhoneTvCountdownContext. ShowPhoneTvCountdown takes the contact name
    /// from it, so without a sync first the name stays blank.
    /// </summary>
    private PhoneLifelinePayload? _phoneTvContext;
    /// <summary>
    /// Stored by ShowFastestFingerQuestionOnly and read by ShowFastestFingerAnswers. Showing
    /// answers before any question therefore gives empty answer text.
    /// </summary>
    private FastestFingerQuestion? _ffQuestion;
    /// <summary>
    /// One line per ShowClosingPayoutForCandidate call since the last ShowClosingBlackScreen,
    /// listed by ShowClosingPayoutOverview in call order.
    /// </summary>
    private readonly List<string> _closingPayoutLines = new();

    /// <summary>
    /// Exposes the money tree child so callers can drive it directly.
    /// </summary>
    public MoneyTreeView MoneyTreeViewControl => MoneyTree;

    public QuestionBoard QuestionBoardControl => QuestionBoardHost;

    // ----- Laden / Fehler / Reset -----

    public void ShowLoading(string text) => RunOnUi(() =>
    {
        // A null text becomes empty. Showing the loading state also hides any error text left in
        // the same overlay by ShowError.
        LoadingText.Text = text ?? string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
        LoadingOverlay.Visibility = Visibility.Visible;
    });

    public void HideLoading() => RunOnUi(() => LoadingOverlay.Visibility = Visibility.Collapsed);

    /// <summary>
    /// Errors reuse the loading overlay: the loading text is cleared and the error shown.
    /// HideLoading therefore hides both, since it collapses the shared overlay.
    /// </summary>
    public void ShowError(string message) => RunOnUi(() =>
    {
        LoadingText.Text = string.Empty;
        ErrorText.Text = message ?? string.Empty;
        ErrorText.Visibility = Visibility.Visible;
        LoadingOverlay.Visibility = Visibility.Visible;
    });

    public void ResetUIToMainMenu() => RunOnUi(() =>
    {
        // The order matters: overlays go first, then colours and eliminations are reset, then all
        // texts and the amount are blanked. Finally the question area and ladder are made visible
        // again, even if rules mode or a payout had hidden them.
        HideAllOverlays();
        ResetQuestionAndAnswersVisual();
        SetQuestionTexts(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        SetQuestionAmountText(null);
        SetQuestionAmountShellVisible(false);
        QuestionBoardHost.Visibility = Visibility.Visible;
        MoneyTree.Visibility = Visibility.Visible;
    });

    /// <summary>
    /// Colours and eliminations are reset but _revealStep is kept, so answers reappear only as far
    /// as the current step allows.
    /// </summary>
    public void ResetQuestionAndAnswersVisual() => RunOnUi(() =>
    {
        _eliminated.Clear();
        foreach (var border in AnswerBorders())
            border.Background = AnswerDefaultBrush;
        ApplyRevealState();
    });

    /// <summary>
    /// Only the answer grid is disabled, the same as EnableAnswerInputs(false).
    /// </summary>
    public void DisableAllInputs() => RunOnUi(() =>
    {
        AnswerGrid.IsEnabled = false;
    });

    public void EnableAnswerInputs(bool enabled) => RunOnUi(() =>
    {
        AnswerGrid.IsEnabled = enabled;
    });

    // ----- Frage und Antworten -----

    public void BindQuestion(Question question, int levelIndex) => RunOnUi(() =>
    {
        _eliminated.Clear();
        // Locally driven games never send reveal steps, so a bound question shows in full until
        // UpdateRevealState says otherwise.
        _revealStep = 5;
        foreach (var border in AnswerBorders())
            border.Background = AnswerDefaultBrush;
        // A null question blanks all five texts but still shows the board at full reveal.
        if (question == null)
        {
            SetQuestionTexts(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        }
        else
        {
            SetQuestionTexts(question.Text, question.A, question.B, question.C, question.D);
        }
        // Made visible again because a payout may have set the question area to Hidden.
        QuestionBoardHost.Visibility = Visibility.Visible;
        ApplyRevealState();
    });

    /// <summary>Step 1 shows the question, steps 2 to 5 add the answers A to D.</summary>
    public void UpdateRevealState(int step) => RunOnUi(() =>
    {
        // Negative steps become 0, which hides everything. For example, step 3 shows the question
        // and answers A and B.
        _revealStep = Math.Max(0, step);
        ApplyRevealState();
    });

    public void MarkAnswerLocked(int answerIndex) => RunOnUi(() =>
    {
        // Indices outside 0 to 3 make AnswerBorder return null and are ignored.
        if (AnswerBorder(answerIndex) is Border border)
            border.Background = AnswerLockedBrush;
    });

    public void RevealCorrectAnswer(int answerIndex) => RunOnUi(() =>
    {
        if (AnswerBorder(answerIndex) is Border border)
            border.Background = AnswerCorrectBrush;
    });

    public void RevealWrongAnswer(int answerIndex) => RunOnUi(() =>
    {
        if (AnswerBorder(answerIndex) is Border border)
            border.Background = AnswerWrongBrush;
    });

    /// <summary>
    /// Eliminations accumulate: [1, 3] followed by [0] hides B, D and A. Out-of-range indices are
    /// skipped and a null array counts as empty; only a bind, reset or empty board clears the set.
    /// </summary>
    public void ApplyEliminatedAnswers(int[] eliminatedIndices) => RunOnUi(() =>
    {
        foreach (var index in eliminatedIndices ?? Array.Empty<int>())
        {
            if (index >= 0 && index < 4)
                _eliminated.Add(index);
        }
        ApplyRevealState();
    });

    /// <summary>
    /// Unlike BindQuestion this does not rerun ApplyRevealState, so the answer texts keep their
    /// current visibility; their content is blank anyway.
    /// </summary>
    public void ShowQuestionBoardEmpty() => RunOnUi(() =>
    {
        _eliminated.Clear();
        foreach (var border in AnswerBorders())
            border.Background = AnswerDefaultBrush;
        SetQuestionTexts(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        QuestionBoardHost.Visibility = Visibility.Visible;
    });

    public void SetQuestionAmountShellVisible(bool visible)
        => RunOnUi(() => QuestionAmountShell.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);

    public void SetQuestionAmountText(string? amountText)
        => RunOnUi(() => QuestionAmountText.Text = amountText ?? string.Empty);

    public void SetRulesModeLayout(bool rulesMode) => RunOnUi(() =>
    {
        // Rules mode shows the ladder alone; the question area returns afterwards.
        QuestionBoardHost.Visibility = rulesMode ? Visibility.Collapsed : Visibility.Visible;
        // Leaving rules mode does not change the money tree's visibility.
        if (rulesMode)
            MoneyTree.Visibility = Visibility.Visible;
    });

    // ----- Geldleiter und Joker -----

    public void ConfigureMoneyLadder(MoneyLadderLevel[] ladder) => RunOnUi(() =>
    {
        // A null ladder is stored as empty, so GetLevelAmountText falls back to the amount passed
        // in and the "€" symbol.
        _ladder = ladder ?? Array.Empty<MoneyLadderLevel>();
        MoneyTree.ConfigureMoneyLadder(_ladder);
    });

    public void HighlightMoneyLadderLevel(int levelIndex) => RunOnUi(() => MoneyTree.Highlight(levelIndex));

    public void SetMoneyLadderVisible(bool visible)
        => RunOnUi(() => MoneyTree.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);

    public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label)
        => RunOnUi(() => MoneyTree.ApplyHighSpeedTimeBlock(visible, levelFrom, levelTo, label));

    public void ConfigureLifelines(LifelineDto[] lifelines)
        => RunOnUi(() => MoneyTree.SetLifelines(lifelines ?? Array.Empty<LifelineDto>()));

    public void SetLifelineUsed(string lifelineCode, bool used) => RunOnUi(() => MoneyTree.SetLifelineUsed(lifelineCode, used));

    public void TriggerLifelinePing(int zeroBasedIndex) => RunOnUi(() => MoneyTree.TriggerLifelinePing(zeroBasedIndex));

    // ----- Einblendungen -----

    public void ShowLifelineMessage(string title, string message) => RunOnUi(() => ShowMessageOverlay(title, message, BoardOverlayKind.GenericMessage));

    public void ShowPersistentOverlay(string title, string message) => RunOnUi(() => ShowMessageOverlay(title, message, BoardOverlayKind.GenericMessage));

    public void HideLifelineOverlay() => RunOnUi(() =>
    {
        LifelineOverlay.Visibility = Visibility.Collapsed;
        // A PhoneCountdown kind is kept because countdowns are separate elements that
        // HidePhoneAnswerCountdown clears.
        if (_overlayKind is BoardOverlayKind.GenericMessage or BoardOverlayKind.PhoneText)
            _overlayKind = BoardOverlayKind.None;
    });

    /// <summary>
    /// Game over passes 0 as the fallback amount, so a level missing from the ladder shows "0 €".
    /// </summary>
    public void ShowGameOver(int reachedLevelIndex) => RunOnUi(() =>
    {
        PayoutTitleText.Text = "Spiel beendet";
        PayoutTitleText.Visibility = Visibility.Visible;
        PayoutAmountText.Text = GetLevelAmountText(reachedLevelIndex, 0);
        PayoutOverlay.Visibility = Visibility.Visible;
    });

    // ----- Gewinn -----

    public void ShowPayout(int reachedLevelIndex, int payoutAmount, bool hideBoard = true) => RunOnUi(() =>
    {
        // Title visibility follows the raw payoutAmount; the amount text comes from the ladder
        // level or from the converted amount.
        var (showTitle, title, amountText) = GetPayoutDisplayInfo(reachedLevelIndex, payoutAmount);
        PayoutTitleText.Text = title;
        PayoutTitleText.Visibility = showTitle ? Visibility.Visible : Visibility.Collapsed;
        PayoutAmountText.Text = amountText;
        PayoutOverlay.Visibility = Visibility.Visible;
        // Hidden rather than Collapsed keeps the question area's layout space. HidePayout and
        // ShowBoardForStopReveal make it visible again.
        if (hideBoard)
            QuestionBoardHost.Visibility = Visibility.Hidden;
    });

    public void ShowEarnedAmountOnly(int reachedLevelIndex, int payoutAmount, bool animateIn = true, bool hideBoard = true) => RunOnUi(() =>
    {
        // No animation in this renderer; animateIn only exists for the callers.
        PayoutTitleText.Visibility = Visibility.Collapsed;
        // ToDisplayAmount turns 12500 into 125 and leaves 99 as 99. The result is only the
        // fallback, used when the ladder has no amount for this level.
        PayoutAmountText.Text = GetLevelAmountText(reachedLevelIndex, ToDisplayAmount(payoutAmount));
        PayoutOverlay.Visibility = Visibility.Visible;
        if (hideBoard)
            QuestionBoardHost.Visibility = Visibility.Hidden;
    });

    /// <summary>
    /// Unlike HidePayoutOverlayOnly, this also brings back the question area that ShowPayout may
    /// have hidden.
    /// </summary>
    public void HidePayout() => RunOnUi(() =>
    {
        PayoutOverlay.Visibility = Visibility.Collapsed;
        QuestionBoardHost.Visibility = Visibility.Visible;
    });

    public void HidePayoutOverlayOnly() => RunOnUi(() => PayoutOverlay.Visibility = Visibility.Collapsed);

    public void ShowBoardForStopReveal() => RunOnUi(() =>
    {
        PayoutOverlay.Visibility = Visibility.Collapsed;
        QuestionBoardHost.Visibility = Visibility.Visible;
    });

    public void FadeOutPayoutOverlay(double fadeMs = 600) => RunOnUi(() =>
    {
        // No fade here; the overlay simply disappears.
        PayoutOverlay.Visibility = Visibility.Collapsed;
    });

    /// <summary>Title flag, title and amount text for the payout display of a level.</summary>
    public (bool, string, string) GetPayoutDisplayInfo(int reachedLevelIndex, int payoutAmount)
    {
        // Example: 50000 on a level without display text or amount becomes 500, giving "500 €"
        // with the title shown. An amount of 0 gives no title and "0 €" or the level's own text.
        var amountText = GetLevelAmountText(reachedLevelIndex, ToDisplayAmount(payoutAmount));
        var showTitle = payoutAmount > 0;
        return (showTitle, showTitle ? "Sie haben gewonnen" : string.Empty, amountText);
    }

    /// <summary>
    /// Text of a ladder level: its display text, else its amount, else the given amount, formatted
    /// with the ladder's currency.
    /// </summary>
    public string GetLevelAmountText(int levelIndex, int amount)
    {
        // Takes the first entry whose Index matches, skipping null entries. This runs on the
        // caller's thread without the dispatcher and only reads _ladder.
        var level = _ladder.FirstOrDefault(l => l != null && l.Index == levelIndex);
        if (level?.DisplayText is { Length: > 0 } displayText)
            return displayText;
        // The level's own amount wins over the argument. Currency comes from the level, else the
        // first non-null level, else "€"; an amount of 1000000 renders as "1.000.000 €" with
        // German digit grouping.
        var value = level?.Amount ?? amount;
        var currency = level?.CurrencySymbol ?? _ladder.FirstOrDefault(l => l != null)?.CurrencySymbol ?? "€";
        return string.Format(CultureInfo.GetCultureInfo("de-DE"), "{0:N0} {1}", value, currency);
    }

    // ----- Telefonjoker -----

    /// <summary>Zeigt die verbleibenden Sekunden; bei 0 bleibt kein Countdown stehen.</summary>
    public void ShowPhoneAnswerCountdown(int secondsRemaining) => RunOnUi(() =>
    {
        // Zero or negative seconds hide both countdowns through HidePhoneAnswerCountdown, which
        // itself goes through RunOnUi.
        if (secondsRemaining <= 0)
        {
            HidePhoneAnswerCountdown();
            return;
        }

        PhoneCountdownText.Text = secondsRemaining.ToString(CultureInfo.InvariantCulture);
        PhoneCountdown.Visibility = Visibility.Visible;
        _overlayKind = BoardOverlayKind.PhoneCountdown;
    });

    public void HidePhoneAnswerCountdown() => RunOnUi(() =>
    {
        PhoneCountdown.Visibility = Visibility.Collapsed;
        // The TV countdown is collapsed too, so a single hide ends both countdown displays.
        PhoneTvCountdown.Visibility = Visibility.Collapsed;
        if (_overlayKind == BoardOverlayKind.PhoneCountdown)
            _overlayKind = BoardOverlayKind.None;
    });

    public void ShowPhoneTvCountdown(int secondsRemaining) => RunOnUi(() =>
    {
        // Negative seconds are shown as 0, whereas ShowPhoneAnswerCountdown hides itself at zero.
        PhoneTvContactText.Text = _phoneTvContext?.SelectedContact?.Name ?? string.Empty;
        PhoneTvCountdownText.Text = Math.Max(0, secondsRemaining).ToString(CultureInfo.InvariantCulture);
        PhoneTvCountdown.Visibility = Visibility.Visible;
        _overlayKind = BoardOverlayKind.PhoneCountdown;
    });

    public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload) => RunOnUi(() =>
    {
        _phoneTvContext = payload;
        PhoneTvContactText.Text = payload?.SelectedContact?.Name ?? string.Empty;
    });

    /// <summary>Shows the phone joker's text; this renderer has no speech output.</summary>
    public void SpeakPhone(PhoneResult phone) => RunOnUi(() =>
    {
        if (phone == null)
            return;
        // Null phone results are ignored and blank parts dropped; an intro and a message with an
        // empty error give two lines. The PhoneText kind lets HideLifelineOverlay reset it later.
        var parts = new[] { phone.IntroText, phone.Message, phone.Error }
            .Where(p => !string.IsNullOrWhiteSpace(p));
        ShowMessageOverlay("Telefonjoker", string.Join(Environment.NewLine, parts), BoardOverlayKind.PhoneText);
    });

    public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts) => RunOnUi(() =>
    {
        // A null list gives an empty picker and null entries are dropped. Unavailable contacts get
        // the "(nicht erreichbar)" suffix, and the list holds plain strings.
        PhoneContactList.ItemsSource = (contacts ?? Array.Empty<PhoneContactDisplay>())
            .Where(c => c != null)
            .Select(c => c.Unavailable ? $"{c.Name} (nicht erreichbar)" : c.Name)
            .ToList();
        PhoneContactPicker.Visibility = Visibility.Visible;
    });

    public void HidePhoneContactPicker() => RunOnUi(() =>
    {
        PhoneContactPicker.Visibility = Visibility.Collapsed;
        // Clearing ItemsSource means the next show binds a fresh list.
        PhoneContactList.ItemsSource = null;
    });

    // ----- Publikumsjoker -----

    public void ShowAudiencePanel(bool isHostScreen) => RunOnUi(() =>
    {
        // Bars and labels are cleared on opening, so a previous vote is not shown.
        _audiencePanelOnHost = isHostScreen;
        SetAudienceBars(null);
        AudiencePanel.Visibility = Visibility.Visible;
    });

    public void HideAudiencePanel() => RunOnUi(() => AudiencePanel.Visibility = Visibility.Collapsed);

    public void StartAudienceVotingAnimation(AudienceResult result) => RunOnUi(() =>
    {
        // No animation; the bars jump straight to the given values.
        AudiencePanel.Visibility = Visibility.Visible;
        SetAudienceBars(result);
    });

    /// <summary>
    /// Identical to StartAudienceVotingAnimation here; both set the final bar heights at once.
    /// </summary>
    public void FinalizeAudienceResult(AudienceResult result) => RunOnUi(() =>
    {
        AudiencePanel.Visibility = Visibility.Visible;
        SetAudienceBars(result);
    });

    /// <summary>
    /// An empty or whitespace message hides the info line.
    /// </summary>
    public void SetAudienceModeratorInfo(string message) => RunOnUi(() => SetOptionalText(AudienceModeratorInfo, message));

    public void SetAudienceModeratorSecondaryInfo(string message) => RunOnUi(() => SetOptionalText(AudienceModeratorSecondaryInfo, message));

    // ----- Werbepause -----

    public void ShowAudienceAdQuestion(AdBreakResult ad) => RunOnUi(() =>
    {
        if (ad == null)
            return;
        // A null ad is ignored. Blank fields are dropped and the rest joined in this fixed order,
        // one per line.
        var lines = new[]
        {
            ad.AdBoxTitle, ad.TeaserTopLeft, ad.TeaserLine1, ad.TeaserLine2, ad.TeaserLine3, ad.TeaserPrize,
            ad.AdBoxSmsLine, ad.AdBoxPhoneLine, ad.AdBoxPriceLine, ad.AdBoxPrizeLine
        }.Where(l => !string.IsNullOrWhiteSpace(l));
        AdQuestionText.Text = string.Join(Environment.NewLine, lines);
        AdQuestionOverlay.Visibility = Visibility.Visible;
    });

    public void HideAudienceAdQuestion() => RunOnUi(() => AdQuestionOverlay.Visibility = Visibility.Collapsed);

    /// <summary>Shows the ad screen with the video address; no video is played here.</summary>
    public Task PlayAudienceAdVideoAsync(AdBreakResult ad) => InvokeOnUi(() =>
    {
        // The first non-blank entry of VideoUrls is used, else VideoUrl, else "Werbung".
        // InvokeOnUi waits for the overlay, so the returned task is already complete.
        var url = ad?.VideoUrls?.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? ad?.VideoUrl;
        AdVideoFallbackText.Text = string.IsNullOrWhiteSpace(url) ? "Werbung" : url;
        AdVideoOverlay.Visibility = Visibility.Visible;
        return Task.CompletedTask;
    });

    public void HideAudienceAdVideo() => RunOnUi(() => AdVideoOverlay.Visibility = Visibility.Collapsed);

    public void ShowAdBreakHint(string text) => RunOnUi(() => SetOptionalText(AdBreakHintText, text));

    /// <summary>
    /// Passing null hides the hint.
    /// </summary>
    public void HideAdBreakHint() => RunOnUi(() => SetOptionalText(AdBreakHintText, null));

    // ----- Schluss -----

    public void ShowClosingBlackScreen() => RunOnUi(() =>
    {
        // Starts a new closing sequence by clearing the lines collected for the overview.
        _closingPayoutLines.Clear();
        ClosingTitleText.Text = string.Empty;
        ClosingBodyText.Text = string.Empty;
        ClosingOverlay.Visibility = Visibility.Visible;
    });

    public void ShowClosingPayoutForCandidate(string? name, string payoutDisplay) => RunOnUi(() =>
    {
        // A blank name gives only the payout text; otherwise the line reads "Kandidat 1: 500
        // €"-style, name then payout.
        var line = string.IsNullOrWhiteSpace(name) ? payoutDisplay ?? string.Empty : $"{name}: {payoutDisplay}";
        _closingPayoutLines.Add(line);
        ClosingTitleText.Text = name ?? string.Empty;
        ClosingBodyText.Text = payoutDisplay ?? string.Empty;
        ClosingOverlay.Visibility = Visibility.Visible;
    });

    public void ShowClosingPayoutOverview() => RunOnUi(() =>
    {
        // Lists every line collected since the last black screen, in call order.
        ClosingTitleText.Text = "Auszahlungen";
        ClosingBodyText.Text = string.Join(Environment.NewLine, _closingPayoutLines);
        ClosingOverlay.Visibility = Visibility.Visible;
    });

    public void ShowClosingContactScreen(string contactInfo) => RunOnUi(() =>
    {
        ClosingTitleText.Text = string.Empty;
        ClosingBodyText.Text = contactInfo ?? string.Empty;
        ClosingOverlay.Visibility = Visibility.Visible;
    });

    // ----- Auswahlrunde -----

    public void ShowFastestFingerBoardShellFull() => RunOnUi(() =>
    {
        // Blanks question, answers and status so only the empty frame shows.
        FFQuestionText.Text = string.Empty;
        FFAnswersText.Text = string.Empty;
        FFStatusText.Text = string.Empty;
        FastestFingerInputOverlay.Visibility = Visibility.Visible;
    });

    public void ShowFastestFingerQuestionOnly(FastestFingerQuestion question) => RunOnUi(() =>
    {
        // Stored for a later ShowFastestFingerAnswers; a null question blanks the question text.
        _ffQuestion = question;
        FFQuestionText.Text = question?.Frage ?? string.Empty;
        FFAnswersText.Text = string.Empty;
        FastestFingerInputOverlay.Visibility = Visibility.Visible;
    });

    public void ShowFastestFingerAnswersHostView() => RunOnUi(() => ShowFastestFingerAnswers());

    public void ShowFastestFingerAnswers() => RunOnUi(() =>
    {
        var q = _ffQuestion;
        // One line per answer, A to D. With no stored question the answers are empty.
        FFAnswersText.Text = q == null
            ? string.Empty
            : string.Join(Environment.NewLine, $"A: {q.A}", $"B: {q.B}", $"C: {q.C}", $"D: {q.D}");
        FastestFingerInputOverlay.Visibility = Visibility.Visible;
    });

    /// <summary>During the reveal the candidate screen keeps the question and answers, like the host.</summary>
    public void KeepFastestFingerCandidateLikeHost() => RunOnUi(() => ShowFastestFingerAnswers());

    public void ShowFastestFingerRevealOverlay(string questionText) => RunOnUi(() =>
    {
        // All four slots are cleared so answers from an earlier reveal do not remain.
        FFRevealHeader.Text = questionText ?? string.Empty;
        foreach (var slot in FfSlotTexts())
            slot.Text = string.Empty;
        FastestFingerRevealOverlay.Visibility = Visibility.Visible;
    });

    public void ShowFastestFingerRevealAnswer(int position, char letter, string text) => RunOnUi(() =>
    {
        var slots = FfSlotTexts();
        // Positions are 1-based: position 2 fills the second slot with "letter: text". Values
        // outside 1 to 4 are ignored, and other slots are left as they are.
        if (position < 1 || position > slots.Length)
            return;
        slots[position - 1].Text = $"{letter}: {text}";
        FastestFingerRevealOverlay.Visibility = Visibility.Visible;
    });

    public void ShowFastestFingerWinner(FastestFingerResult result, bool showAllAnswers) => RunOnUi(() =>
    {
        if (result == null)
            return;
        // A blank winner shows "Kein Gewinner". When all answers are requested, each non-null row
        // shows ✓ or ✗, then name, answer and submit time separated by two spaces.
        FFResultTitle.Text = string.IsNullOrWhiteSpace(result.Winner) ? "Kein Gewinner" : result.Winner;
        FFResultBody.Text = showAllAnswers
            ? string.Join(Environment.NewLine, (result.Answers ?? Array.Empty<FastestFingerAnswerRow>())
                .Where(r => r != null)
                .Select(r => $"{(r.IsCorrect ? "✓" : "✗")} {r.Name}  {r.Answer}  {r.SubmittedAt}"))
            : string.Empty;
        FastestFingerResultOverlay.Visibility = Visibility.Visible;
    });

    public void ShowCandidateIntroSlide(string name, string city) => RunOnUi(() =>
    {
        CandidateIntroName.Text = name ?? string.Empty;
        CandidateIntroCity.Text = city ?? string.Empty;
        CandidateIntroOverlay.Visibility = Visibility.Visible;
    });

    public void HideCandidateIntroSlide() => RunOnUi(() => CandidateIntroOverlay.Visibility = Visibility.Collapsed);

    /// <summary>
    /// Only hides the overlays; their texts and _ffQuestion stay for a later show.
    /// </summary>
    public void HideFastestFingerOverlays() => RunOnUi(() =>
    {
        FastestFingerInputOverlay.Visibility = Visibility.Collapsed;
        FastestFingerRevealOverlay.Visibility = Visibility.Collapsed;
        FastestFingerResultOverlay.Visibility = Visibility.Collapsed;
    });

    // ----- Hilfen -----

    // Element work runs on the board's dispatcher: void members queued in order, values waited for.
    private void RunOnUi(Action action) => Dispatcher.RunOnUi(action);

    /// <summary>
    /// Runs the function directly on the dispatcher thread, otherwise blocks in Dispatcher.Invoke
    /// until it finishes, so the result exists only after the UI change.
    /// </summary>
    private T InvokeOnUi<T>(Func<T> func) => Dispatcher.CheckAccess() ? func() : Dispatcher.Invoke(func);

    /// <summary>
    /// Every lifeline, persistent and phone text message shares this one overlay; the kind is
    /// recorded for the matching hide member.
    /// </summary>
    private void ShowMessageOverlay(string title, string message, BoardOverlayKind kind)
    {
        LifelineOverlayTitle.Text = title ?? string.Empty;
        LifelineOverlayText.Text = message ?? string.Empty;
        LifelineOverlay.Visibility = Visibility.Visible;
        _overlayKind = kind;
    }

    private void HideAllOverlays()
    {
        // The info lines and ad hint are collapsed along with the overlays; texts are not cleared.
        // Fastest finger overlays go through HideFastestFingerOverlays.
        foreach (UIElement overlay in new UIElement[]
                 {
                     LoadingOverlay, LifelineOverlay, PayoutOverlay, ClosingOverlay, AudiencePanel, PhoneContactPicker,
                     PhoneCountdown, PhoneTvCountdown, AdQuestionOverlay, AdVideoOverlay, CandidateIntroOverlay,
                     AudienceModeratorInfo, AudienceModeratorSecondaryInfo, AdBreakHintText
                 })
            overlay.Visibility = Visibility.Collapsed;
        HideFastestFingerOverlays();
        _overlayKind = BoardOverlayKind.None;
    }

    private void SetQuestionTexts(string question, string a, string b, string c, string d)
    {
        QuestionText.Text = question ?? string.Empty;
        AnswerAText.Text = a ?? string.Empty;
        AnswerBText.Text = b ?? string.Empty;
        AnswerCText.Text = c ?? string.Empty;
        AnswerDText.Text = d ?? string.Empty;
    }

    private void ApplyRevealState()
    {
        // Hidden rather than Collapsed keeps the layout, so elements do not shift as they appear.
        QuestionText.Visibility = _revealStep >= 1 ? Visibility.Visible : Visibility.Hidden;
        var texts = new[] { AnswerAText, AnswerBText, AnswerCText, AnswerDText };
        for (var i = 0; i < texts.Length; i++)
        {
            // Answer i needs step i + 2: A needs step 2 and D needs step 5. Eliminated answers
            // stay hidden at any step.
            var shown = _revealStep >= i + 2 && !_eliminated.Contains(i);
            texts[i].Visibility = shown ? Visibility.Visible : Visibility.Hidden;
        }
    }

    private void SetAudienceBars(AudienceResult? result)
    {
        var bars = new[] { AudienceBarA, AudienceBarB, AudienceBarC, AudienceBarD };
        var labels = new[] { AudiencePctA, AudiencePctB, AudiencePctC, AudiencePctD };
        var percents = result?.Percents ?? Array.Empty<int>();
        for (var i = 0; i < bars.Length; i++)
        {
            // Missing entries count as 0 and values are clamped to 0–100. Each percent is 2 units
            // of height, so 45 gives 90 and the maximum is 200; labels read "45 %" and are empty
            // without a result.
            var pct = i < percents.Length ? Math.Clamp(percents[i], 0, 100) : 0;
            bars[i].Height = pct * 2.0;
            labels[i].Text = result == null ? string.Empty : $"{pct} %";
        }
        // The voter count appears only on the host screen and only when the result has voters.
        var showVoters = _audiencePanelOnHost && result != null && result.TotalVoters > 0;
        AudienceVotersText.Text = showVoters ? $"{result!.TotalVoters} Stimmen" : string.Empty;
        AudienceVotersText.Visibility = showVoters ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetOptionalText(TextBlock target, string? text)
    {
        target.Text = text ?? string.Empty;
        // The text is set even when the element is collapsed for being blank.
        target.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private Border[] AnswerBorders() => new[] { AnswerA, AnswerB, AnswerC, AnswerD };

    /// <summary>
    /// Indices outside 0 to 3 give null, which callers skip.
    /// </summary>
    private Border? AnswerBorder(int answerIndex)
        => answerIndex >= 0 && answerIndex < 4 ? AnswerBorders()[answerIndex] : null;

    /// <summary>
    /// Slots in reveal order; position 1 maps to the first.
    /// </summary>
    private TextBlock[] FfSlotTexts() => new[] { FFSlot1Text, FFSlot2Text, FFSlot3Text, FFSlot4Text };

    /// <summary>Amounts of 100 and more arrive in cents, as on the audience camera overlay.</summary>
    private static int ToDisplayAmount(int payoutAmount) => payoutAmount >= 100 ? payoutAmount / 100 : payoutAmount;

    /// <summary>
    /// Freezing makes the brush read-only and shareable across threads; the same instance is
    /// returned for use in field initialisers.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
