/*
 * Drives the audience-facing WPF window by implementing IGameView, mostly by forwarding each call
 * to a StageDisplayView built around the embedded GameBoard. The window itself owns a live camera
 * overlay. The rules, transition and fastest-finger flags, together with the visibility of the
 * earned-amount overlay, feed UpdateCameraOverlay. That method tells AppCameraService whether
 * capture is wanted and shows the overlay grid only while the camera runs during a camera scene.
 * Payouts branch on whether the camera service is enabled: with it, the amount is drawn over the
 * camera feed and the board stays visible; without it, GameBoard shows the payout and hides the
 * board. Methods that touch UI elements check dispatcher access and post to the window's
 * dispatcher when called from another thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Infrastructure.Camera;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

public partial class Audience : Window, IGameView
{
	/// <summary>
	/// Takes almost every IGameView call; built once in the constructor with the Audience screen
	/// role.
	/// </summary>
	private readonly StageDisplayView _display;

	/// <summary>
	/// Kept from ConfigureMoneyLadder alongside forwarding the same array to the display.
	/// </summary>
	private MoneyLadderLevel[] _ladder;

	/// <summary>
	/// This flag and the two below are the only inputs that make UpdateCameraOverlay treat the
	/// current moment as a camera scene.
	/// </summary>
	private bool _rulesActive;

	/// <summary>
	/// Set by both ladder-visibility setters; it decides whether the high-speed time-block overlay
	/// is also applied to GameBoard directly.
	/// </summary>
	private bool _moneyLadderVisible;

	private bool _transitionActive;

	private bool _ffRevealActive;

	/// <summary>
	/// Set by BindQuestion and ShowBoardForStopReveal, and cleared by transitions, stops and
	/// resets.
	/// </summary>
	private bool _questionActive;

	private bool _gameInProgress;

	public IStageDisplayView Display => _display;

	public GameBoard GameBoardControl => GameBoard;

	public Audience()
	{
		InitializeComponent();
		// Publishes this instance globally through AppWindows before any hooks are attached.
		AppWindows.Audience = this;
		_display = new StageDisplayView(GameBoard, ScreenRole.Audience);
		GameBoard.QuestionBoardControl.IsAudienceMode = true;
		GameBoard.QuestionBoardControl.IsFfAudienceDisplay = true;
		// Camera hooks wait for Loaded so that the money tree may already have a laid-out height
		// to copy.
		base.Loaded += delegate
		{
			RegisterAudienceCameraHooks();
		};
		// On close the handlers are detached before Shutdown, so no frame is posted to a closed
		// window.
		base.Closed += delegate
		{
			AppCameraService.FrameReady -= OnCameraFrame;
			AppCameraService.StateChanged -= OnCameraStateChanged;
			AppCameraService.Shutdown();
		};
	}

	private void RegisterAudienceCameraHooks()
	{
		// Any failure here is only logged as a warning; the window keeps working without the
		// camera.
		try
		{
			SyncCameraHeightToMoneyTree();
			AppCameraService.RegisterDispatcher(base.Dispatcher);
			AppCameraService.FrameReady += OnCameraFrame;
			AppCameraService.StateChanged += OnCameraStateChanged;
			Log.Info("Audience camera hooks registered (lazy init).");
		}
		catch (Exception ex)
		{
			Log.Warn("Audience camera hook setup failed (non-fatal): {0}", ex.Message);
		}
	}

	private void OnCameraFrame(BitmapSource frame)
	{
		// FrameReady may fire off the UI thread, so the frame is assigned directly when on the
		// dispatcher and posted asynchronously otherwise; both the inset image and the full-screen
		// image receive the same frame.
		if (base.Dispatcher.CheckAccess())
		{
			CameraImage.Source = frame;
			FullScreenCameraImage.Source = frame;
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(() =>
			{
				CameraImage.Source = frame;
				FullScreenCameraImage.Source = frame;
			}));
		}
	}

	private void OnCameraStateChanged()
	{
		// Re-evaluation is needed because overlay visibility depends on
		// AppCameraService.IsRunning, which this event signals may have changed.
		UpdateCameraOverlay();
	}

	public void ShowCameraForTransition()
	{
		// A transition also ends the active question and hides the question board, so the camera
		// can take its place.
		_transitionActive = true;
		_questionActive = false;
		GameBoard.QuestionBoardControl.SetBoardVisible(visible: false);
		UpdateCameraOverlay();
	}

	public void HideCameraForTransition()
	{
		_transitionActive = false;
		GameBoard.QuestionBoardControl.SetBoardVisible(visible: true);
		UpdateCameraOverlay();
	}

	public void ShowCameraForFastestFingerReveal()
	{
		_ffRevealActive = true;
		UpdateCameraOverlay();
	}

	public void HideCameraForFastestFingerReveal()
	{
		_ffRevealActive = false;
		UpdateCameraOverlay();
	}

	/// <summary>
	/// Makes the camera border follow the money tree's height; a size of 0 is ignored, so the
	/// border keeps its last height while the tree is collapsed or unmeasured.
	/// </summary>
	private void SyncCameraHeightToMoneyTree()
	{
		MoneyTreeView moneyTreeViewControl = GameBoard.MoneyTreeViewControl;
		moneyTreeViewControl.SizeChanged += delegate(object _, SizeChangedEventArgs e)
		{
			if (e.NewSize.Height > 0.0)
			{
				CameraOverlayBorder.Height = e.NewSize.Height;
			}
		};
		if (moneyTreeViewControl.ActualHeight > 0.0)
		{
			CameraOverlayBorder.Height = moneyTreeViewControl.ActualHeight;
		}
	}

	private void UpdateCameraOverlay()
	{
		void Apply()
		{
			// Example: with only a transition active, cameraScene is true and capture is
			// requested. If the camera is not yet running, the grid stays collapsed until
			// StateChanged reruns this method. A visible earned-amount overlay alone keeps capture
			// requested but does not make CameraOverlayGrid visible.
			bool cameraScene = _rulesActive || _transitionActive || _ffRevealActive;
			bool earnedVisible = EarnedAmountCameraOverlay.Visibility == Visibility.Visible;
			AppCameraService.SetCaptureDesired(cameraScene || earnedVisible);
			bool showOverlay = AppCameraService.IsRunning && cameraScene;
			CameraOverlayGrid.Visibility = showOverlay ? Visibility.Visible : Visibility.Collapsed;
		}
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	public void AttachPresenter(StableGamePresenter presenter)
	{
		base.DataContext = presenter;
	}

	/// <summary>
	/// This and most of the public members below simply forward to _display; the ones that also
	/// change camera flags or call GameBoard directly say so.
	/// </summary>
	public void ShowLoading(string text)
	{
		_display.ShowLoading(text);
	}

	public void HideLoading()
	{
		_display.HideLoading();
	}

	public void ShowError(string message)
	{
		_display.ShowError(message);
	}

	public void ResetUIToMainMenu()
	{
		_questionActive = false;
		_transitionActive = false;
		_ffRevealActive = false;
		_gameInProgress = false;
		EarnedAmountCameraOverlay.Visibility = Visibility.Collapsed;
		EarnedTitleText.Visibility = Visibility.Collapsed;
		_display.ResetUIToMainMenu();
		UpdateCameraOverlay();
	}

	public void ResetQuestionAndAnswersVisual()
	{
		_display.ResetQuestionAndAnswersVisual();
	}

	public void DisableAllInputs()
	{
		_display.DisableAllInputs();
	}

	public void EnableAnswerInputs(bool enabled)
	{
		_display.EnableAnswerInputs(enabled);
	}

	/// <summary>
	/// Only marks a game and a question as active; neither argument is used here.
	/// </summary>
	public void BindQuestion(Question question, int levelIndex)
	{
		_gameInProgress = true;
		_questionActive = true;
	}

	public void UpdateRevealState(int step)
	{
		_display.UpdateRevealState(step);
	}

	public void MarkAnswerLocked(int answerIndex)
	{
		_display.MarkAnswerLocked(answerIndex);
	}

	public void RevealCorrectAnswer(int answerIndex)
	{
		_display.RevealCorrectAnswer(answerIndex);
	}

	public void RevealWrongAnswer(int answerIndex)
	{
		_display.RevealWrongAnswer(answerIndex);
	}

	public void ApplyEliminatedAnswers(int[] eliminatedIndices)
	{
		_display.ApplyEliminatedAnswers(eliminatedIndices);
	}

	public void ConfigureMoneyLadder(MoneyLadderLevel[] ladder)
	{
		_ladder = ladder;
		_display.ConfigureMoneyLadder(ladder);
	}

	public void HighlightMoneyLadderLevel(int levelIndex)
	{
		_display.HighlightMoneyLadderLevel(levelIndex);
	}

	public void SetMoneyLadderVisible(bool visible)
	{
		_moneyLadderVisible = visible;
		_display.SetMoneyLadderVisible(visible);
		UpdateCameraOverlay();
	}

	/// <summary>
	/// Unlike SetMoneyLadderVisible, this goes to GameBoard directly instead of through _display.
	/// </summary>
	public void SetAudienceMoneyLadderVisible(bool visible)
	{
		_moneyLadderVisible = visible;
		GameBoard.SetMoneyLadderVisible(visible);
		UpdateCameraOverlay();
	}

	public void SetRulesModeLayout(bool rulesMode)
	{
		_rulesActive = rulesMode;
		_display.SetRulesModeLayout(rulesMode);
		UpdateCameraOverlay();
	}

	public void ApplyHighSpeedTimeBlockOverlay(bool visible, int levelFrom, int levelTo, string label)
	{
		_display.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);
		// The display always receives the overlay; GameBoard also gets it directly only while the
		// ladder is shown or rules mode is on.
		if (_moneyLadderVisible || _rulesActive)
		{
			GameBoard.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);
		}
	}

	public void ShowQuestionBoardEmpty()
	{
		_display.ShowQuestionBoardEmpty();
	}

	public void TriggerLifelinePing(int zeroBasedIndex)
	{
		_display.TriggerLifelinePing(zeroBasedIndex);
	}

	public void ShowClosingBlackScreen()
	{
		// Clears every flag and camera overlay except _rulesActive. If rules mode is still set,
		// the closing UpdateCameraOverlay call requests capture again.
		void Apply()
		{
			_questionActive = false;
			_transitionActive = false;
			_ffRevealActive = false;
			_gameInProgress = false;
			EarnedTitleText.Visibility = Visibility.Collapsed;
			EarnedAmountCameraOverlay.Visibility = Visibility.Collapsed;
			CameraOverlayGrid.Visibility = Visibility.Collapsed;
			// Exceptions from the camera service are swallowed so the black screen is still shown.
			try
			{
				AppCameraService.SetCaptureDesired(desired: false);
			}
			catch
			{
			}
			_display.ShowClosingBlackScreen();
			UpdateCameraOverlay();
		}
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			// Unlike the other dispatcher hops, this uses the synchronous Invoke, so the caller
			// blocks until the screen has gone black.
			base.Dispatcher.Invoke(new Action(Apply));
		}
	}

	public void ShowClosingPayoutOverview()
	{
		_display.ShowClosingPayoutOverview();
	}

	public void ShowClosingPayoutForCandidate(string name, string payoutDisplay)
	{
		_display.ShowClosingPayoutForCandidate(name, payoutDisplay);
	}

	public void ShowClosingContactScreen(string contactInfo)
	{
		_display.ShowClosingContactScreen(contactInfo);
	}

	public void ShowPayout(int reachedLevelIndex, int payoutAmount)
	{
		ShowPayoutInternal(reachedLevelIndex, payoutAmount, afterStop: false);
	}

	public void ShowPayoutAfterStop(int reachedLevelIndex, int payoutAmount)
	{
		ShowPayoutInternal(reachedLevelIndex, payoutAmount, afterStop: true);
	}

	private void ShowPayoutInternal(int reachedLevelIndex, int payoutAmount, bool afterStop)
	{
		// Only a stop ends the question here; a plain payout leaves _questionActive unchanged.
		if (afterStop)
		{
			_questionActive = false;
		}
		if (UseAudienceCameraPayoutOverlay())
		{
			// Camera path order: clear GameBoard's own payout overlay, request capture, refresh
			// the overlay, show the payout without hiding the board, then fill in the camera
			// overlay text.
			GameBoard.HidePayoutOverlayOnly();
			AppCameraService.SetCaptureDesired(desired: true);
			UpdateCameraOverlay();
			GameBoard.ShowPayout(reachedLevelIndex, payoutAmount, hideBoard: false);
			ShowPayoutOnCameraOverlay(reachedLevelIndex, payoutAmount);
		}
		else
		{
			HideAudienceCameraPayoutOverlay();
			GameBoard.ShowPayout(reachedLevelIndex, payoutAmount, hideBoard: true);
		}
	}

	private void ShowPayoutOnCameraOverlay(int reachedLevelIndex, int payoutAmount)
	{
		void Apply()
		{
			// The title line is shown only when GameBoard reports showTitle; the amount is always
			// shown.
			var (showTitle, title, amountText) = GameBoard.GetPayoutDisplayInfo(reachedLevelIndex, payoutAmount);
			EarnedTitleText.Text = title;
			EarnedTitleText.Visibility = showTitle ? Visibility.Visible : Visibility.Collapsed;
			EarnedAmountText.Text = amountText;
			EarnedAmountCameraOverlay.Visibility = Visibility.Visible;
			// Because the earned overlay is now visible, this refresh keeps capture requested even
			// outside camera scenes.
			UpdateCameraOverlay();
		}
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	public void HidePayout()
	{
		void Apply()
		{
			EarnedTitleText.Visibility = Visibility.Collapsed;
			EarnedAmountCameraOverlay.Visibility = Visibility.Collapsed;
			UpdateCameraOverlay();
		}
		// The display is hidden on the caller's thread; only the camera-overlay cleanup is
		// marshalled.
		_display.HidePayout();
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	public void ShowEarnedAmountOnly(int reachedLevelIndex, int payoutAmount)
	{
		// Uses the same camera/no-camera branch as ShowPayoutInternal, but shows only the earned
		// amount and never a title.
		if (UseAudienceCameraPayoutOverlay())
		{
			GameBoard.HidePayoutOverlayOnly();
			AppCameraService.SetCaptureDesired(desired: true);
			UpdateCameraOverlay();
			GameBoard.ShowEarnedAmountOnly(reachedLevelIndex, payoutAmount, hideBoard: false);
			ShowEarnedAmountOnCameraOverlay(reachedLevelIndex, payoutAmount);
		}
		else
		{
			HideAudienceCameraPayoutOverlay();
			GameBoard.ShowEarnedAmountOnly(reachedLevelIndex, payoutAmount, hideBoard: true);
		}
	}

	private static bool UseAudienceCameraPayoutOverlay()
	{
		// Decides by IsEnabled rather than IsRunning, so overlay text can be prepared before the
		// camera has actually started.
		return AppCameraService.IsEnabled;
	}

	private void HideAudienceCameraPayoutOverlay()
	{
		void Apply()
		{
			EarnedTitleText.Visibility = Visibility.Collapsed;
			EarnedAmountCameraOverlay.Visibility = Visibility.Collapsed;
			UpdateCameraOverlay();
		}
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	private void ShowEarnedAmountOnCameraOverlay(int reachedLevelIndex, int payoutAmount)
	{
		void Apply()
		{
			// Values of 100 or more are integer-divided by 100 before formatting: 50000 becomes
			// 500 and 150 becomes 1, while 99 stays 99.
			int amount = ((payoutAmount >= 100) ? (payoutAmount / 100) : payoutAmount);
			EarnedTitleText.Visibility = Visibility.Collapsed;
			EarnedAmountText.Text = GameBoard.GetLevelAmountText(reachedLevelIndex, amount);
			EarnedAmountCameraOverlay.Visibility = Visibility.Visible;
			UpdateCameraOverlay();
		}
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	public void HidePayoutOverlayOnly()
	{
		void Apply()
		{
			EarnedTitleText.Visibility = Visibility.Collapsed;
			EarnedAmountCameraOverlay.Visibility = Visibility.Collapsed;
			UpdateCameraOverlay();
		}
		GameBoard.HidePayoutOverlayOnly();
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	public void ShowBoardForStopReveal()
	{
		void Apply()
		{
			EarnedTitleText.Visibility = Visibility.Collapsed;
			EarnedAmountCameraOverlay.Visibility = Visibility.Collapsed;
			UpdateCameraOverlay();
		}
		// Ending the transition here means the next UpdateCameraOverlay no longer counts it as a
		// camera scene; board visibility is left to GameBoard.ShowBoardForStopReveal.
		_questionActive = true;
		_transitionActive = false;
		GameBoard.ShowBoardForStopReveal();
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	/// <summary>
	/// Only GameBoard's overlay fades over fadeMs (600 by default); the camera overlay is collapsed
	/// at once.
	/// </summary>
	public void FadeOutPayoutOverlay(double fadeMs = 600.0)
	{
		void Apply()
		{
			EarnedTitleText.Visibility = Visibility.Collapsed;
			EarnedAmountCameraOverlay.Visibility = Visibility.Collapsed;
			UpdateCameraOverlay();
		}
		GameBoard.FadeOutPayoutOverlay(fadeMs);
		if (base.Dispatcher.CheckAccess())
		{
			Apply();
		}
		else
		{
			base.Dispatcher.BeginInvoke(new Action(Apply));
		}
	}

	public void ShowGameOver(int reachedLevelIndex)
	{
		_display.ShowGameOver(reachedLevelIndex);
	}

	public void ConfigureLifelines(LifelineDto[] lifelines)
	{
		_display.ConfigureLifelines(lifelines);
	}

	public void SetLifelineUsed(string lifelineCode, bool used)
	{
		_display.SetLifelineUsed(lifelineCode, used);
	}

	public void ShowLifelineMessage(string title, string message)
	{
		_display.ShowLifelineMessage(title, message);
	}

	public void HideLifelineOverlay()
	{
		_display.HideLifelineOverlay();
	}

	public void ShowPersistentOverlay(string title, string message)
	{
		_display.ShowPersistentOverlay(title, message);
	}

	public void ShowPhoneAnswerCountdown(int secondsRemaining)
	{
		_display.ShowPhoneAnswerCountdown(secondsRemaining);
	}

	public void HidePhoneAnswerCountdown()
	{
		_display.HidePhoneAnswerCountdown();
	}

	public void ShowAudienceTvCountdown(int secondsRemaining)
	{
		// Goes to GameBoard directly rather than through _display, unlike the phone countdown
		// methods above.
		GameBoard.ShowPhoneTvCountdown(secondsRemaining);
	}

	public void SyncPhoneTvCountdownContext(PhoneLifelinePayload payload)
	{
		_display.SyncPhoneTvCountdownContext(payload);
	}

	public void SetQuestionAmountShellVisible(bool visible)
	{
		_display.SetQuestionAmountShellVisible(visible);
	}

	public void SetQuestionAmountText(string amountText)
	{
		_display.SetQuestionAmountText(amountText);
	}

	public void SpeakPhone(PhoneResult phone)
	{
		_display.SpeakPhone(phone);
	}

	public void ShowPhoneContactPicker(IReadOnlyList<PhoneContactDisplay> contacts)
	{
		_display.ShowPhoneContactPicker(contacts);
	}

	public void HidePhoneContactPicker()
	{
		_display.HidePhoneContactPicker();
	}

	public void ShowAudiencePanel()
	{
		_display.ShowAudiencePanel();
	}

	public void HideAudiencePanel()
	{
		_display.HideAudiencePanel();
	}

	public void StartAudienceVotingAnimation(AudienceResult result)
	{
		_display.StartAudienceVotingAnimation(result);
	}

	public void FinalizeAudienceResult(AudienceResult result)
	{
		_display.FinalizeAudienceResult(result);
	}
}
