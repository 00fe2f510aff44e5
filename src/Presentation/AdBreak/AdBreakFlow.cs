/*
 * Turns each server game snapshot into ad-break output on whichever optional views the game view
 * implements: a stage countdown, a contestant hint or a host-overlay prompt, and an audience
 * question with its ad video. SyncFromServerState is the single entry point. It stores the
 * blocking flag, refreshes the admin-control hint and resets when the break is over. It runs
 * stage-entry actions only when the stage number changes, then refreshes the countdown and hints
 * on every snapshot. State between snapshots lives in the last seen stage and the blocking, video
 * and admin-hint flags, which Reset clears together. Every view call sits in its own empty catch,
 * so a failing view never stops the later steps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.UI;

namespace WerWirdMillionaer.Presentation.AdBreak
{
    /// <summary>
    /// Steuert den Werbeblock-Ablauf am Client: Countdown, Hinweise (Teilnehmer- oder
    /// Host-Overlay) und Werbevideo auf der Zuschauerleinwand.
    ///  - Stage 1: Vorbereitung mit Hinweis.
    ///  - Stage 2: Video auf der Zuschauerleinwand.
    ///  - Stage 3 und höher: Abschluss-Hinweis, Video wird ausgeblendet.
    /// </summary>
    public sealed class AdBreakFlow
    {
        private readonly IGameView _view;
        private readonly HostOverlayState _hostOverlay;
        private readonly IStageDisplayView? _stageView;
        private readonly IAdBreakHintView? _hintView;
        private readonly IAudienceAdBreakView? _audienceView;
        /// <summary>
        /// Copied from each snapshot and cleared by Reset; exposed as IsBlocking.
        /// </summary>
        private bool _blocking;
        /// <summary>
        /// True from the moment a video is started until its playback task ends, so a second start
        /// is refused while one is still running.
        /// </summary>
        private bool _videoPlaying;
        /// <summary>
        /// Counts video starts, so a playback task only clears _videoPlaying for its own start.
        /// </summary>
        private int _videoGeneration;
        private readonly object _videoLock = new object();
        /// <summary>
        /// Remembers that the admin-control message is on screen, so it is removed once, when admin
        /// control ends, rather than on every snapshot.
        /// </summary>
        private bool _adminHintVisible;
        private static string ReadyHintText => ServerTexts.T("ad_break_flow_werbeblock_bereit_w_drucken_zum");

        /// <summary>
        /// Stage of the previous snapshot. -1 means none yet, so the first stage the server sends
        /// always counts as a change and runs its entry actions.
        /// </summary>
        private int _lastStage = -1;

        /// <summary>
        /// The optional views are found by casting the one game view. A view that implements none
        /// of them still works, and the matching steps then do nothing. Whether it implements
        /// IAdBreakHintView also decides between contestant hints and the host-overlay prompt. Null
        /// arguments throw.
        /// </summary>
        public AdBreakFlow(IGameView view, HostOverlayState hostOverlay)
        {
            _view = view ?? throw new ArgumentNullException("view");
            _hostOverlay = hostOverlay ?? throw new ArgumentNullException("hostOverlay");
            _stageView = view as IStageDisplayView;
            _hintView = view as IAdBreakHintView;
            _audienceView = view as IAudienceAdBreakView;
        }

        public bool IsBlocking => _blocking;

        /// <summary>
        /// Übernimmt den Werbeblock-Zustand aus dem aktuellen Server-Snapshot.
        /// </summary>
        public void SyncFromServerState(ServerGameState state)
        {
            // A null snapshot changes nothing, not even the blocking flag.
            if (state == null)
            {
                return;
            }

            _blocking = state.AdBreakBlocking;
            AdBreakPayloadDto? payload = ParsePayload(state.AdBreakPayload);

            int stage = state.AdBreakStage;
            // Runs after _blocking is updated because it reads that flag. It also runs before the
            // idle check, so the admin message can show while no break is running.
            SyncAdminControlHint(state, stage);
            // Idle means not blocking and stage 0 or below. Reset runs only if a break stage was
            // seen or a video is still running, so repeated idle snapshots do no work.
            if (!_blocking && stage <= 0)
            {
                if (_lastStage > 0 || _videoPlaying)
                {
                    Reset();
                }
                return;
            }

            // Entry actions run once per change. _lastStage is stored after them, so a stage 0
            // reached while blocking ends with _lastStage at 0 after the Reset inside
            // OnStageChanged, and that Reset is not repeated on the next identical snapshot.
            if (stage != _lastStage)
            {
                OnStageChanged(stage, payload);
                _lastStage = stage;
            }

            // Countdown and hints refresh on every snapshot, so a falling countdown_seconds value
            // shows each time. UpdateHints runs last, so in contestant mode its text replaces or
            // hides the countdown hint.
            UpdateCountdown(payload);
            UpdateHints(stage, payload);
        }

        /// <summary>
        /// Setzt den Ablauf vollständig zurück und blendet Hinweise, Countdown und Video aus.
        /// </summary>
        public void Reset(bool keepPrepared = false)
        {
            // All flow state is cleared before any view is touched, so a view that throws cannot
            // leave the flags half reset.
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
                ;
            }

            try
            {
                _stageView?.HideAdBreakCountdown();
            }
            catch
            {
                ;
            }

            try
            {
                _stageView?.ShowAdBreakCountdown(0);
            }
            catch
            {
                ;
            }

            try
            {
                _audienceView?.HideAudienceAdVideo();
            }
            catch
            {
                ;
            }

            try
            {
                _audienceView?.HideAudienceAdQuestion();
            }
            catch
            {
                ;
            }
        }

        private void OnStageChanged(int stage, AdBreakPayloadDto? payload)
        {
            // Stage 0 only arrives here while the server still reports blocking, because the idle
            // case has already returned in SyncFromServerState.
            switch (stage)
            {
                case 0:
                    Reset();
                    return;
                // Preparation hides the host lock indicator and shows the preparation hint
                // straight away.
                case 1:
                    {
                        // Vorbereitung.
                        try
                        {
                            _hostOverlay.HideLockIndicator("OnStageChanged");
                        }
                        catch
                        {
                            ;
                        }

                        UpdateHints(stage, payload);
                        break;
                    }
                case 2:
                    {
                        // Video.
                        try
                        {
                            _hostOverlay.HideLockIndicator("OnStageChanged");
                        }
                        catch
                        {
                            ;
                        }

                        // The previous audience question is hidden first, so a payload without
                        // audience_question leaves no old question on screen.
                        try
                        {
                            _audienceView?.HideAudienceAdQuestion();
                        }
                        catch
                        {
                            ;
                        }

                        if (payload?.AudienceQuestion != null)
                        {
                            try
                            {
                                _audienceView?.ShowAudienceAdQuestion(payload.AudienceQuestion);
                            }
                            catch
                            {
                                ;
                            }
                        }

                        // Called once per entry into stage 2, because OnStageChanged runs only
                        // when the stage number changes.
                        StartVideoIfNeeded(payload);
                        break;
                    }
                // Covers stage 3 and above, plus a negative stage while blocking. It hides the
                // video and the question and sets the countdown to 0.
                default:
                    {
                        // Stage 3 / unbekannt — Video ausblenden.
                        try
                        {
                            _audienceView?.HideAudienceAdVideo();
                        }
                        catch
                        {
                            ;
                        }

                        try
                        {
                            _audienceView?.HideAudienceAdQuestion();
                        }
                        catch
                        {
                            ;
                        }

                        try
                        {
                            _stageView?.ShowAdBreakCountdown(0);
                        }
                        catch
                        {
                            ;
                        }

                        break;
                    }
            }
        }

        private void StartVideoIfNeeded(AdBreakPayloadDto? payload)
        {
            // Does nothing while a video is still playing or when the payload is missing.
            if (_videoPlaying || payload == null)
            {
                return;
            }

            // The audience question is the preferred ad. Otherwise one is built from video_url or
            // video_urls, and with no URL nothing plays.
            AdBreakResult? ad = payload.AudienceQuestion ?? BuildAdFromPayload(payload);
            if (ad == null)
            {
                return;
            }

            // A video_engine of "skip", in any letter case, on either the payload or the ad
            // suppresses playback.
            if (string.Equals(payload.VideoEngine, "skip", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ad.VideoEngine, "skip", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (_audienceView == null)
            {
                return;
            }

            // The flag is set before the fire-and-forget start, so a snapshot that arrives during
            // playback cannot start another video.
            lock (_videoLock)
            {
                _videoGeneration++;
                _videoPlaying = true;
            }
            _ = PlayVideoSafeAsync(ad);
        }

        /// <summary>
        /// Any playback error is swallowed, so the discarded task never faults. The finally block
        /// frees _videoPlaying whether playback ended or failed, unless a newer video has started
        /// since. Because of ConfigureAwait(false), that reset may run off the calling thread.
        /// </summary>
        private async Task PlayVideoSafeAsync(AdBreakResult ad)
        {
            int generation = _videoGeneration;
            try
            {
                if (_audienceView != null)
                {
                    await _audienceView.PlayAudienceAdVideoAsync(ad).ConfigureAwait(false);
                }
            }
            catch
            {
                ;
            }
            finally
            {
                lock (_videoLock)
                {
                    if (generation == _videoGeneration)
                    {
                        _videoPlaying = false;
                    }
                }
            }
        }

        private void UpdateCountdown(AdBreakPayloadDto? payload)
        {
            // countdown_seconds defaults to -1 when the payload omits it. A missing value
            // therefore leaves the countdown untouched, while 0 still shows 0.
            if (payload == null || payload.CountdownSeconds < 0)
            {
                return;
            }

            try
            {
                _stageView?.ShowAdBreakCountdown(payload.CountdownSeconds);
            }
            catch
            {
                ;
            }

            // The contestant hint with the remaining seconds appears only above 0. For 12 seconds,
            // the stage shows 12 and the hint text is formatted with 12.
            if (UsesContestantAdHint && payload.CountdownSeconds > 0)
            {
                try
                {
                    _hintView?.ShowAdBreakHint(ServerTexts.T("ad_break_flow_werbeblock_lauft_noch_s", payload.CountdownSeconds));
                }
                catch
                {
                    ;
                }
            }
        }

        private void UpdateHints(int stage, AdBreakPayloadDto? payload)
        {
            if (payload == null || _adminHintVisible)
            {
                return;
            }

            // Contestant mode: the text is picked by stage, and the host overlay is left alone.
            if (UsesContestantAdHint)
            {
                string? hintText = null;
                // Stage 3 and above prefers finish_hint and falls back to the default finish text.
                if (stage >= 3)
                {
                    hintText = !string.IsNullOrWhiteSpace(payload.FinishHint)
                        ? payload.FinishHint
                        : ServerTexts.T("ad_break_flow_werbeblock_fertig_w_drucken_zum");
                }
                else if (stage == 1)
                {
                    // A blank hint in stage 1 falls back to the ready text, so the preparation
                    // stage always shows something.
                    hintText = string.IsNullOrWhiteSpace(payload.Hint) ? ReadyHintText : payload.Hint;
                }
                else
                {
                    // Other stages, such as 2, show the hint as sent, and a blank value hides the
                    // hint.
                    hintText = payload.Hint;
                }

                if (string.IsNullOrWhiteSpace(hintText))
                {
                    try
                    {
                        _hintView?.HideAdBreakHint();
                    }
                    catch
                    {
                        ;
                    }
                }
                else
                {
                    try
                    {
                        _hintView?.ShowAdBreakHint(hintText!);
                    }
                    catch
                    {
                        ;
                    }
                }

                return;
            }

            // Host-Overlay: Werbetext aus host_prompt oder aus der Zuschauerfrage.
            string? hostPrompt = payload.HostPrompt;
            // Host mode: an explicit host_prompt wins, and only a blank one is replaced by text
            // assembled from the audience question.
            if (string.IsNullOrWhiteSpace(hostPrompt) && payload.AudienceQuestion != null)
            {
                hostPrompt = BuildPromptText(payload.AudienceQuestion);
            }

            // A blank result clears the prompt, so an older prompt does not stay on the overlay.
            if (string.IsNullOrWhiteSpace(hostPrompt))
            {
                _hostOverlay.ClearAdPrompt();
                return;
            }

            _hostOverlay.SetAdPrompt(hostPrompt!);
        }

        /// <summary>
        /// Contestant or host behaviour depends only on whether the view implements
        /// IAdBreakHintView.
        /// </summary>
        private bool UsesContestantAdHint => _hintView != null;

        /// <summary>
        /// Shows the admin-control message only while admin control is active, no break is blocking
        /// and the stage is 1 or below.
        /// </summary>
        private void SyncAdminControlHint(ServerGameState state, int stage)
        {
            ServerUiConfig? uiConfig = state.UiConfig;
            if (!(uiConfig?.AdminControlActive ?? false) || stage > 1 || _blocking)
            {
                // When that condition ends, the flag drops. The hint or prompt is removed only
                // when fully idle; during a break it stays until the ad-break texts overwrite it.
                if (_adminHintVisible)
                {
                    _adminHintVisible = false;
                    if (stage <= 0 && !_blocking)
                    {
                        try
                        {
                            _hintView?.HideAdBreakHint();
                        }
                        catch
                        {
                            ;
                        }

                        try
                        {
                            _hostOverlay.ClearAdPrompt();
                        }
                        catch
                        {
                            ;
                        }
                    }
                }

                return;
            }

            // The server's message, trimmed, is used when present; a blank or missing one falls
            // back to the default text.
            string message = string.IsNullOrWhiteSpace(uiConfig?.AdminControlMessage)
                ? ServerTexts.T("ad_break_flow_spiel_unter_admin_kontrolle_werbung")
                : uiConfig!.AdminControlMessage.Trim();
            _adminHintVisible = true;

            // Contestants get the message as the ad-break hint, hosts as the ad prompt.
            if (UsesContestantAdHint)
            {
                try
                {
                    _hintView?.ShowAdBreakHint(message);
                }
                catch
                {
                    ;
                }

                return;
            }

            try
            {
                _hostOverlay.SetAdPrompt(message);
            }
            catch
            {
                ;
            }
        }

        private static AdBreakPayloadDto? ParsePayload(System.Text.Json.JsonElement? element)
        {
            // Anything but a JSON object, including null, an array or a string, yields no payload.
            if (element == null || element.Value.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            try
            {
                // Names come from the JsonPropertyName attributes and are matched ignoring case. A
                // payload that fails to deserialize is treated like no payload.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return element.Value.Deserialize<AdBreakPayloadDto>(opts);
            }
            catch
            {
                return null;
            }
        }

        private static AdBreakResult? BuildAdFromPayload(AdBreakPayloadDto payload)
        {
            if (payload.AudienceQuestion != null)
            {
                return payload.AudienceQuestion;
            }

            // With no video_url and no video_urls entry there is nothing to play.
            if (string.IsNullOrWhiteSpace(payload.VideoUrl) &&
                (payload.VideoUrls == null || payload.VideoUrls.Length == 0))
            {
                return null;
            }

            // The built ad always has a non-null URL list. AdDuration clamps the countdown, so the
            // -1 default becomes 0 and 30 stays 30.
            return new AdBreakResult
            {
                AllowAd = true,
                VideoUrl = payload.VideoUrl,
                VideoUrls = payload.VideoUrls ?? Array.Empty<string>(),
                VideoEngine = payload.VideoEngine,
                AdDuration = System.Math.Max(0, payload.CountdownSeconds)
            };
        }

        /// <summary>
        /// Builds the host text from three parts: the prefix, the teaser prize and the SMS line,
        /// each trimmed and used only when non-blank. They are joined with "; " and ended with a
        /// period, then the block label follows on a new line. For example, prefix "A", prize "B",
        /// no SMS line and BlockType "small" with small label "L" give "A; B." and then "L".
        /// </summary>
        private static string? BuildPromptText(AdBreakResult ad)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(ad.HostNoticePrefix))
            {
                parts.Add(ad.HostNoticePrefix.Trim());
            }

            if (!string.IsNullOrWhiteSpace(ad.TeaserPrize))
            {
                parts.Add(ad.TeaserPrize.Trim());
            }

            if (!string.IsNullOrWhiteSpace(ad.AdBoxSmsLine))
            {
                parts.Add(ad.AdBoxSmsLine.Trim());
            }

            string headline = string.Join("; ", parts).Trim();
            if (!string.IsNullOrWhiteSpace(headline) && !headline.EndsWith("."))
            {
                headline += ".";
            }

            // "small" in any letter case picks the small label; any other value, including null,
            // picks the big one.
            string blockLabel = string.Equals(ad.BlockType, "small", StringComparison.OrdinalIgnoreCase)
                ? (ad.HostBlockLabelSmall ?? string.Empty).Trim()
                : (ad.HostBlockLabelBig ?? string.Empty).Trim();

            // With no headline, the label alone is returned, possibly empty, which UpdateHints
            // treats as nothing to show.
            if (string.IsNullOrWhiteSpace(headline))
            {
                return blockLabel;
            }

            return string.IsNullOrWhiteSpace(blockLabel)
                ? headline
                : headline + Environment.NewLine + blockLabel;
        }

        /// <summary>
        /// Shape of the ad-break JSON payload sent by the server, with snake_case names.
        /// </summary>
        private sealed class AdBreakPayloadDto
        {
            /// <summary>
            /// -1 marks a countdown that the payload did not send.
            /// </summary>
            [JsonPropertyName("countdown_seconds")]
            public int CountdownSeconds { get; set; } = -1;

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
        }
    }
}
