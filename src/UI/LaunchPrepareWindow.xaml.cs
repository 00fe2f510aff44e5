/*
 * Shows a waiting window with a headline, an optional list of steps, a progress bar and, for game
 * start, rotating facts. ForGameStart hides the step list and turns on facts, while
 * ForUpdaterCompletion shows a single step. Callers then drive it through AddStep, ActivateStep,
 * CompleteStep and SetProgress. The bar either fills to a clamped percentage with a label riding
 * inside the fill, or shows a block sliding back and forth on a 35 ms timer. Facts load when the
 * window loads and rotate on a second timer. Closing stops both timers and hands the current fact
 * index to ShowFactsService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

/// <summary>Fenster zwischen Launcher und Updater (Schritte, Hinweise, Wissenswertes).</summary>
public partial class LaunchPrepareWindow : Window
{
    /// <summary>
    /// Always within 0 to 100 because SetProgress clamps it; it is read only while the bar is
    /// determinate.
    /// </summary>
    private double _progressPercent;
    private DispatcherTimer? _indeterminateTimer;
    private DispatcherTimer? _factsTimer;
    /// <summary>
    /// Angle in radians, raised by 0.09 on each animation tick.
    /// </summary>
    private double _indeterminatePhase;
    private IReadOnlyList<string> _facts = Array.Empty<string>();
    private int _factIndex;
    /// <summary>
    /// Set only by the object initializer in ForGameStart, which runs before the window can load,
    /// so OnWindowLoaded sees it in time.
    /// </summary>
    private bool _factsEnabled;

    public ObservableCollection<LaunchPrepareStep> Steps { get; } = [];

    /// <summary>Kein gemessenes Fortschritt – Laufbalken statt fester Prozent.</summary>
    private bool _progressIndeterminate = true;

    public LaunchPrepareWindow()
    {
        InitializeComponent();
        StepsList.ItemsSource = Steps;
        AppIcon.ApplyTo(this);
        ShellWindowLayout.Configure(this, Header);
        // The fill width derives from the track's actual width, so each resize has to recompute
        // it.
        ProgressTrackGrid.SizeChanged += (_, _) => RefreshProgressFillWidth();
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!_factsEnabled)
            return;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following control updates
            // need; any failure leaves an empty list and the facts section hidden.
            _facts = await ShowFactsService.GetFactsAsync().ConfigureAwait(true);
        }
        catch
        {
            _facts = Array.Empty<string>();
        }

        if (_facts.Count == 0)
            return;

        // Modulo keeps the start inside the list, for example a session index of 7 with 5 facts
        // starts at fact 2.
        _factIndex = ShowFactsService.SessionStartIndex % _facts.Count;
        UpdateFactDisplay();
        FactsSection.Visibility = Visibility.Visible;
        StartFactsRotation();
        ShellWindowLayout.RefreshSizeToContentHeight(this);
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        StopFactsRotation();
        StopIndeterminateAnimation();
        // Persists only when facts were loaded, passing the index shown last and the list length.
        if (_facts.Count > 0)
            ShowFactsService.AdvancePersistedIndex(_factIndex, _facts.Count);
    }

    private void StartFactsRotation()
    {
        // Stopping first keeps repeated calls from leaving two timers ticking.
        StopFactsRotation();
        _factsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(ShowFactsService.RotationInterval)
        };
        _factsTimer.Tick += OnFactsTimerTick;
        _factsTimer.Start();
    }

    private void OnFactsTimerTick(object? sender, EventArgs e)
    {
        if (_facts.Count == 0)
            return;

        // Wraps to the first fact, for example index 4 of 5 becomes 0.
        _factIndex = (_factIndex + 1) % _facts.Count;
        UpdateFactDisplay();
    }

    private void StopFactsRotation()
    {
        if (_factsTimer is null)
            return;

        _factsTimer.Tick -= OnFactsTimerTick;
        _factsTimer.Stop();
        _factsTimer = null;
    }

    private void UpdateFactDisplay()
    {
        if (_facts.Count == 0)
            return;

        ShowFactText.Text = _facts[_factIndex];
    }

    /// <summary>Startdialog: Phasen + „Wussten Sie …“ (kein frei wählbarer Fortschrittsbalken).</summary>
    public static LaunchPrepareWindow ForGameStart()
    {
        // SetProgress(0) below switches the bar to determinate 0 % and clears any sliding
        // animation state.
        var window = new LaunchPrepareWindow { _factsEnabled = true };
        window.StepsList.Visibility = Visibility.Collapsed;
        window.SetHeadline("Spiel wird vorbereitet", "Einen Moment bitte …");
        window.SetProgress(0, "Starte …");
        return window;
    }

    /// <summary>Updater-Abschluss (laufender Prozess ersetzen).</summary>
    public static LaunchPrepareWindow ForUpdaterCompletion()
    {
        var window = new LaunchPrepareWindow();
        window.SetHeadline("Update wird abgeschlossen", "Die Installation wird im Hintergrund fertiggestellt.");
        window.AddStep("Dateien installieren", "Bitte warten, der Updater kopiert die neue Version.");
        return window;
    }

    public LaunchPrepareStep AddStep(string title, string hint = "")
    {
        var step = new LaunchPrepareStep(title, hint);
        Steps.Add(step);
        ShellWindowLayout.RefreshSizeToContentHeight(this);
        return step;
    }

    public void SetHeadline(string headline, string? detail = null)
    {
        HeadlineText.Text = headline;
        if (detail is not null)
            DetailText.Text = detail;
        ShellWindowLayout.RefreshSizeToContentHeight(this);
    }

    public void ActivateStep(int index, string? hint = null)
    {
        if (index < 0 || index >= Steps.Count)
            return;

        // Steps before the index become Done unless they are marked Error, the target gets the
        // optional hint and becomes Active, and later Active steps fall back to Pending; for three
        // steps, ActivateStep(2) marks steps 0 and 1 Done. Out-of-range indexes are ignored above.
        for (var i = 0; i < Steps.Count; i++)
        {
            if (i < index && Steps[i].State != LaunchStepState.Error)
                Steps[i].State = LaunchStepState.Done;
            else if (i == index)
            {
                if (hint is not null)
                    Steps[i].Hint = hint;
                Steps[i].State = LaunchStepState.Active;
            }
            else if (Steps[i].State == LaunchStepState.Active)
                Steps[i].State = LaunchStepState.Pending;
        }
    }

    public void CompleteStep(int index)
    {
        if (index >= 0 && index < Steps.Count)
            Steps[index].State = LaunchStepState.Done;
    }

    /// <param name="percent"><c>null</c> = unbekannter Fortschritt (Laufbalken, keine Prozentzahl).</param>
    public void SetProgress(double? percent, string? hint = null)
    {
        if (percent is not null)
        {
            StopIndeterminateAnimation();
            _progressIndeterminate = false;
            // Values outside the range are cut, for example 120 shows as 100 %.
            _progressPercent = Math.Clamp(percent.Value, 0, 100);
            ProgressPercentLabel.Visibility = Visibility.Visible;
            RefreshProgressFillWidth();
            ProgressHintText.Text = hint ?? string.Empty;
        }
        else
        {
            _progressIndeterminate = true;
            ProgressPercentLabel.Visibility = Visibility.Collapsed;
            ProgressHintText.Text = hint ?? string.Empty;
            StartIndeterminateAnimation();
        }
    }

    private void RefreshProgressFillWidth()
    {
        // While indeterminate the animation owns the fill width and margin, so this method leaves
        // them alone.
        if (ProgressTrackGrid is null || _progressIndeterminate)
            return;

        // Two pixels are removed for the one-pixel inset on each side, for example a 202-pixel
        // track at 50 % gives a 100-pixel fill.
        var innerWidth = Math.Max(0, ProgressTrackGrid.ActualWidth - 2d);
        var fillWidth = innerWidth * (_progressPercent / 100d);
        ProgressFill.Width = fillWidth;

        ProgressPercentLabel.Text = $"{_progressPercent:F0} %";
        ProgressPercentLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelWidth = Math.Max(24d, ProgressPercentLabel.DesiredSize.Width);

        const double inset = 1;
        const double gap = 4;
        var fillVisual = Math.Max(0, fillWidth);
        // The label sits right-aligned inside the fill with a 4-pixel gap, for example a 100-pixel
        // fill and 30-pixel label give left 67; when the fill is narrower than the label plus 6,
        // it centres on the fill instead, clamped at the inset, so a 20-pixel fill gives left 1.
        var labelLeft = inset + Math.Max(0, fillVisual - labelWidth - gap);
        if (fillVisual < labelWidth + 6)
            labelLeft = inset + Math.Max(0, (fillVisual - labelWidth) * 0.5);

        ProgressPercentLabel.Margin = new Thickness(labelLeft, 0, 0, 0);
        ProgressPercentLabel.Foreground = System.Windows.Media.Brushes.White;
    }

    private void StartIndeterminateAnimation()
    {
        StopIndeterminateAnimation();
        _indeterminatePhase = 0;
        _indeterminateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(35)
        };
        _indeterminateTimer.Tick += OnIndeterminateTick;
        _indeterminateTimer.Start();
        // One immediate tick places the block before the first 35 ms interval elapses.
        OnIndeterminateTick(null, EventArgs.Empty);
    }

    private void OnIndeterminateTick(object? sender, EventArgs e)
    {
        if (!_progressIndeterminate || ProgressTrackGrid is null)
            return;

        _indeterminatePhase += 0.09;
        const double inset = 1;
        var innerWidth = Math.Max(0, ProgressTrackGrid.ActualWidth - inset * 2);
        // The block takes 28 % of the inner width, at least 24 pixels, and the sine maps the phase
        // to an offset between 0 and the remaining travel, so one full swing takes about 70 ticks,
        // roughly 2.5 seconds.
        var barWidth = Math.Max(24, innerWidth * 0.28);
        var travel = Math.Max(0, innerWidth - barWidth);
        var offset = travel * (0.5 + 0.5 * Math.Sin(_indeterminatePhase));
        ProgressFill.Margin = new Thickness(inset + offset, inset, 0, inset);
        ProgressFill.Width = barWidth;
    }

    private void StopIndeterminateAnimation()
    {
        if (_indeterminateTimer is null)
            return;

        _indeterminateTimer.Tick -= OnIndeterminateTick;
        _indeterminateTimer.Stop();
        _indeterminateTimer = null;
        // Resets the margin to the uniform inset so a determinate fill starts at the left edge
        // again; SetProgress sets the width right after.
        ProgressFill.Margin = new Thickness(1);
    }
}
