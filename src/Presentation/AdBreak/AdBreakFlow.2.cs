/*
 * Drives the client's ad-break display from the ServerGameState passed to each SyncFromServerState
 * call. The server's stage number selects what is shown: zero or less is idle, 1 shows a ready
 * hint and hides the lock indicator, 2 shows the audience question and starts the ad video, and 3
 * or more hides both and shows the finish hint and the lock. Stage entry actions run only when the
 * stage differs from the previous call, while the countdown and hints are refreshed on every call.
 * Optional view features are found by casting the single IGameView, and each view call has its own
 * try block so that one failing view method does not stop the rest. An admin-control notice takes
 * the place of the hint or host prompt while admin control is active and no break is blocking.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WerWirdMillionaer.Application;
using WerWirdMillionaer.Infrastructure;

namespace WerWirdMillionaer.Presentation.AdBreak;

/// <summary>
/// Client-seitiger Ablauf: Phasen aus server_game_state, Host-Hinweis, Zuschauer-Video + Frage.
/// </summary>
public sealed class AdBreakFlow
{
    /// <summary>
    /// Default stage 1 hint when the payload's Hint is blank; only used when the view offers the
    /// contestant hint.
    /// </summary>
    private const string ReadyHintText = "Werbeblock bereit — W drücken zum Starten";

    private readonly IGameView _view;
    private readonly HostOverlayState _hostOverlay;
    private readonly IStageDisplayView? _stageView;
    private readonly IAdBreakHintView? _hintView;
    private readonly IAudienceAdBreakView? _audienceView;
    /// <summary>
    /// Copy of the server's AdBreakBlocking flag from the latest sync, exposed through IsBlocking.
    /// </summary>
    private bool _blocking;
    /// <summary>
    /// True from the moment playback starts until PlayVideoSafeAsync finishes, so a new entry into
    /// stage 2 while a video still plays does not start a second one.
    /// </summary>
    private bool _videoPlaying;
    /// <summary>
    /// While true, UpdateHints does nothing, so stage hints do not overwrite the admin notice.
    /// </summary>
    private bool _adminHintVisible;
    /// <summary>
    /// Starts at -1 so that the first non-idle sync always counts as a stage change.
    /// </summary>
    private int _lastStage = -1;

    public AdBreakFlow(IGameView view, HostOverlayState hostOverlay)
    {
        _view = view ?? throw new ArgumentNullException(nameof(view));
        _hostOverlay = hostOverlay ?? throw new ArgumentNullException(nameof(hostOverlay));
        // Each cast yields null when the view lacks that interface, and every use checks for null,
        // so a view without these features still works through the host overlay alone.
        _stageView = view as IStageDisplayView;
        _hintView = view as IAdBreakHintView;
        _audienceView = view as IAudienceAdBreakView;
    }

    public bool IsBlocking => _blocking;

    public void SyncFromServerState(ServerGameState state)
    {
        if (state == null)
            return;

        // Set before SyncAdminControlHint, which reads the new value.
        _blocking = state.AdBreakBlocking;
        // Null when the payload is missing, is not a JSON object or cannot be parsed; the later
        // steps then show no countdown, no hints and no video.
        var payload = ParsePayload(state.AdBreakPayload);
        var stage = state.AdBreakStage;

        SyncAdminControlHint(state, stage);

        // Idle. Reset runs only if a stage or a video was active, so repeated idle syncs make no
        // view calls.
        if (!_blocking && stage <= 0)
        {
            if (_lastStage > 0 || _videoPlaying)
                Reset();
            return;
        }

        if (stage != _lastStage)
        {
            // _lastStage is written after the handler because case 0 calls Reset, which sets it
            // back to -1.
            OnStageChanged(stage, payload);
            _lastStage = stage;
        }

        // The countdown runs before the hints, and UpdateHints then shows or hides the contestant
        // hint again.
        UpdateCountdown(payload);
        UpdateHints(stage, payload);
    }

    /// <summary>
    /// Returns the flow to idle: flags are reset, the host ad prompt and contestant hint are
    /// cleared, the countdown is hidden and then shown at 0, the audience video and question are
    /// hidden, and the lock indicator is shown again.
    /// </summary>
    public void Reset(bool keepPrepared = false)
    {
        _blocking = false;
        _lastStage = -1;
        _videoPlaying = false;
        _adminHintVisible = false;
        _hostOverlay.ClearAdPrompt();
        try
        {
            _hintView?.HideAdBreakHint();
        }
        catch
        {
            // ignore
        }

        try
        {
            _stageView?.HideAdBreakCountdown();
        }
        catch
        {
            // ignore
        }

        try
        {
            _stageView?.ShowAdBreakCountdown(0);
        }
        catch
        {
            // ignore
        }

        try
        {
            _audienceView?.HideAudienceAdVideo();
        }
        catch
        {
            // ignore
        }

        try
        {
            _audienceView?.HideAudienceAdQuestion();
        }
        catch
        {
            // ignore
        }

        try
        {
            _hostOverlay.ShowLockIndicator();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Runs once per stage change. A negative stage reaches the default branch only while blocking,
    /// because non-blocking ones return earlier in SyncFromServerState, and for it the lock
    /// indicator is left as it is.
    /// </summary>
    private void OnStageChanged(int stage, AdBreakPayloadDto? payload)
    {
        switch (stage)
        {
            case 0:
                Reset();
                break;
            case 1:
                try
                {
                    _hostOverlay.HideLockIndicator();
                }
                catch
                {
                    // ignore
                }

                UpdateHints(stage, payload);
                break;
            case 2:
                try
                {
                    _hostOverlay.HideLockIndicator();
                }
                catch
                {
                    // ignore
                }

                // The current question is hidden first and shown again only when the payload
                // carries one.
                try
                {
                    _audienceView?.HideAudienceAdQuestion();
                }
                catch
                {
                    // ignore
                }

                if (payload?.AudienceQuestion != null)
                {
                    try
                    {
                        _audienceView?.ShowAudienceAdQuestion(payload.AudienceQuestion);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                StartVideoIfNeeded(payload);
                break;
            default:
                try
                {
                    _audienceView?.HideAudienceAdVideo();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    _audienceView?.HideAudienceAdQuestion();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    _stageView?.ShowAdBreakCountdown(0);
                }
                catch
                {
                    // ignore
                }

                // The lock indicator comes back only for finished stages, 3 and up.
                if (stage >= 3)
                {
                    try
                    {
                        _hostOverlay.ShowLockIndicator();
                    }
                    catch
                    {
                        // ignore
                    }
                }

                break;
        }
    }

    /// <summary>
    /// The ad comes from the audience question, or else is built from the video URLs. A "skip"
    /// engine on the payload or on the ad, or a view without audience support, means no video is
    /// shown.
    /// </summary>
    private void StartVideoIfNeeded(AdBreakPayloadDto? payload)
    {
        if (_videoPlaying || payload == null)
            return;

        var ad = payload.AudienceQuestion ?? BuildAdFromPayload(payload);
        if (ad == null)
            return;

        if (string.Equals(payload.VideoEngine, "skip", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ad.VideoEngine, "skip", StringComparison.OrdinalIgnoreCase)
            || _audienceView == null)
        {
            return;
        }

        _videoPlaying = true;
        // Not awaited, so SyncFromServerState returns at once; the flag set above keeps a later
        // stage-2 entry from starting another playback.
        _ = PlayVideoSafeAsync(ad);
    }

    private async Task PlayVideoSafeAsync(AdBreakResult ad)
    {
        try
        {
            if (_audienceView != null)
                await _audienceView.PlayAudienceAdVideoAsync(ad).ConfigureAwait(false);
        }
        catch
        {
            // Host merkt's nur nicht; State-Flow läuft weiter.
        }
        finally
        {
            // Cleared even when playback throws, so the next entry into stage 2 can start a video.
            _videoPlaying = false;
        }
    }

    private void UpdateCountdown(AdBreakPayloadDto? payload)
    {
        // CountdownSeconds stays -1 when the JSON omits it, so nothing is drawn then. Example: 15
        // shows 15 and, for contestant views, the hint "noch 15s"; 0 shows 0 with no hint text.
        if (payload == null || payload.CountdownSeconds < 0)
            return;

        try
        {
            _stageView?.ShowAdBreakCountdown(payload.CountdownSeconds);
        }
        catch
        {
            // ignore
        }

        if (UsesContestantAdHint && payload.CountdownSeconds > 0)
        {
            try
            {
                _hintView?.ShowAdBreakHint($"Werbeblock läuft — noch {payload.CountdownSeconds}s");
            }
            catch
            {
                // ignore
            }
        }
    }

    private void UpdateHints(int stage, AdBreakPayloadDto? payload)
    {
        // While the admin notice is shown, the stage hints and host prompts are left untouched.
        if (payload == null || _adminHintVisible)
            return;

        if (UsesContestantAdHint)
        {
            // Stage 1 and stages 3 and up fall back to built-in texts when the server sends none;
            // every other stage shows the server hint as it is, and a blank one hides the hint.
            string? hint = stage switch
            {
                1 => string.IsNullOrWhiteSpace(payload.Hint) ? ReadyHintText : payload.Hint,
                >= 3 => string.IsNullOrWhiteSpace(payload.FinishHint) ? "Werbeblock fertig — W drücken zum Fortfahren" : payload.FinishHint,
                _ => payload.Hint,
            };
            if (string.IsNullOrWhiteSpace(hint))
            {
                try
                {
                    _hintView?.HideAdBreakHint();
                }
                catch
                {
                    // ignore
                }
            }
            else
            {
                try
                {
                    _hintView?.ShowAdBreakHint(hint);
                }
                catch
                {
                    // ignore
                }
            }

            return;
        }

        // Host-overlay path for views without the contestant hint: the server's host prompt is
        // used, else text built from the audience question, else the prompt is cleared.
        var rawText = payload.HostPrompt;
        if (string.IsNullOrWhiteSpace(rawText) && payload.AudienceQuestion != null)
            rawText = BuildPromptText(payload.AudienceQuestion);

        if (string.IsNullOrWhiteSpace(rawText))
        {
            _hostOverlay.ClearAdPrompt();
            return;
        }

        _hostOverlay.SetAdPrompt(rawText);
    }

    private bool UsesContestantAdHint => _hintView != null;

    private void SyncAdminControlHint(ServerGameState state, int stage)
    {
        var ui = state.UiConfig;
        // Admin control counts only in stages 0 and 1 without a blocking break, so a running break
        // is never covered by the notice.
        var adminBlocked = ui?.AdminControlActive == true && stage <= 1 && !_blocking;
        if (!adminBlocked)
        {
            if (_adminHintVisible)
            {
                _adminHintVisible = false;
                // When the notice ends during a break, UpdateHints in the same sync replaces the
                // text; only in the idle state is it removed here.
                if (stage <= 0 && !_blocking)
                {
                    try
                    {
                        _hintView?.HideAdBreakHint();
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        _hostOverlay.ClearAdPrompt();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            return;
        }

        // The server text is trimmed, and a built-in notice is used when that text is blank.
        var text = string.IsNullOrWhiteSpace(ui?.AdminControlMessage)
            ? "Spiel unter Admin-Kontrolle — Werbung wird vom Moderator gestartet."
            : ui!.AdminControlMessage!.Trim();

        _adminHintVisible = true;
        if (UsesContestantAdHint)
        {
            try
            {
                _hintView?.ShowAdBreakHint(text);
            }
            catch
            {
                // ignore
            }

            return;
        }

        try
        {
            _hostOverlay.SetAdPrompt(text);
        }
        catch
        {
            // ignore
        }
    }

    private static AdBreakPayloadDto? ParsePayload(JsonElement? element)
    {
        // Only a JSON object is deserialized; null and other value kinds yield null, and so does a
        // deserialization error. Property names match case-insensitively.
        if (element is not { ValueKind: JsonValueKind.Object } obj)
            return null;

        try
        {
            return JsonSerializer.Deserialize<AdBreakPayloadDto>(
                obj.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            return null;
        }
    }

    private static AdBreakResult? BuildAdFromPayload(AdBreakPayloadDto payload)
    {
        if (payload.AudienceQuestion != null)
            return payload.AudienceQuestion;

        // Without any video URL there is nothing to play, so no ad is built.
        if (string.IsNullOrWhiteSpace(payload.VideoUrl) &&
            (payload.VideoUrls == null || payload.VideoUrls.Length == 0))
        {
            return null;
        }

        // AdDuration takes the countdown, with the -1 default clamped to 0.
        return new AdBreakResult
        {
            AllowAd = true,
            VideoUrl = payload.VideoUrl,
            VideoUrls = payload.VideoUrls ?? Array.Empty<string>(),
            VideoEngine = payload.VideoEngine,
            AdDuration = Math.Max(0, payload.CountdownSeconds),
        };
    }

    /// <summary>
    /// Example: prefix "A", teaser "B", no SMS line, block type "big" and big label "C" give "A;
    /// B." followed by a newline and "C". Any BlockType other than "small", null included, uses the
    /// big label, and when the joined part is empty only the label is returned, which may itself be
    /// empty.
    /// </summary>
    private static string BuildPromptText(AdBreakResult ad)
    {
        var lines = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(ad.HostNoticePrefix))
            lines.Add(ad.HostNoticePrefix.Trim());

        if (!string.IsNullOrWhiteSpace(ad.TeaserPrize))
            lines.Add(ad.TeaserPrize.Trim());

        if (!string.IsNullOrWhiteSpace(ad.AdBoxSmsLine))
            lines.Add(ad.AdBoxSmsLine.Trim());

        var middle = string.Join("; ", lines).Trim();
        if (!string.IsNullOrWhiteSpace(middle) && !middle.EndsWith("."))
            middle += ".";

        var bigSmall = string.Equals(ad.BlockType, "small", StringComparison.OrdinalIgnoreCase)
            ? (ad.HostBlockLabelSmall ?? string.Empty).Trim()
            : (ad.HostBlockLabelBig ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(middle))
            return bigSmall;

        return string.IsNullOrWhiteSpace(bigSmall)
            ? middle
            : middle + Environment.NewLine + bigSmall;
    }

    /// <summary>
    /// Deserialization target for the server's ad-break payload, with snake_case JSON names.
    /// </summary>
    private sealed class AdBreakPayloadDto
    {
        [JsonPropertyName("hint")]
        public string? Hint { get; set; }

        [JsonPropertyName("finish_hint")]
        public string? FinishHint { get; set; }

        [JsonPropertyName("host_prompt")]
        public string? HostPrompt { get; set; }

        [JsonPropertyName("audience_question")]
        public AdBreakResult? AudienceQuestion { get; set; }

        [JsonPropertyName("video_url")]
        public string? VideoUrl { get; set; }

        [JsonPropertyName("video_urls")]
        public string[]? VideoUrls { get; set; }

        [JsonPropertyName("video_engine")]
        public string? VideoEngine { get; set; }

        /// <summary>
        /// The -1 default marks a payload that sent no countdown.
        /// </summary>
        [JsonPropertyName("countdown_seconds")]
        public int CountdownSeconds { get; set; } = -1;
    }
}
