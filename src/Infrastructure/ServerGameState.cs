/*
 * Maps the server's full game snapshot from JSON on top of RemoteDisplayState: stage counters,
 * pending flags, lifeline and ad-break payloads kept as raw JsonElement, and the nested UI config.
 * SessionVariantContext keeps the current session's variant id and key in static state shared by
 * the whole process. Set stores them and Clear resets both. TryGetVariantKey uses the stored key
 * first and otherwise looks the id up through ClientBootstrapContext.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Adds game-flow fields to the inherited RemoteDisplayState members; the index fields default to
/// -1 so that "none selected" differs from index 0.
/// </summary>
public sealed class ServerGameState : RemoteDisplayState
{
    [JsonPropertyName("pregame_stage")] public int PregameStage { get; set; } = 0;
    [JsonPropertyName("host_name")] public string? HostName { get; set; }
    /// <summary>
    /// Null when the server sends no tokens; keys and values are plain strings as received.
    /// </summary>
    [JsonPropertyName("design_tokens")] public System.Collections.Generic.Dictionary<string, string>? DesignTokens { get; set; }
    [JsonPropertyName("ui_config")] public ServerUiConfig? UiConfig { get; set; }
    [JsonPropertyName("switch_soft_mode")] public bool SwitchSoftMode { get; set; }
    [JsonPropertyName("switch_settle_pending")] public bool SwitchSettlePending { get; set; }
    [JsonPropertyName("stop_reveal_mode")] public bool StopRevealMode { get; set; }
    [JsonPropertyName("post_flow_kind")] public string? PostFlowKind { get; set; }
    [JsonPropertyName("lifeline_active")] public string? LifelineActive { get; set; }
    [JsonPropertyName("lifeline_subphase")] public string? LifelineSubphase { get; set; }
    /// <summary>
    /// LifelinePayload and AdBreakPayload stay as raw JsonElement, so deserializing does not check
    /// their shape and a reader must inspect the element itself; both are null when the property is
    /// absent.
    /// </summary>
    [JsonPropertyName("lifeline_payload")] public JsonElement? LifelinePayload { get; set; }
    [JsonPropertyName("closing_stage")] public int ClosingStage { get; set; }
    [JsonPropertyName("board_clear_pending")] public bool BoardClearPending { get; set; }
    [JsonPropertyName("lights_down_stage")] public int LightsDownStage { get; set; }
    [JsonPropertyName("segment_transition_stage")] public int SegmentTransitionStage { get; set; }
    [JsonPropertyName("ad_break_blocking")] public bool AdBreakBlocking { get; set; }
    [JsonPropertyName("ad_break_stage")] public int AdBreakStage { get; set; }
    [JsonPropertyName("host_intro_completed")] public bool HostIntroCompleted { get; set; }
    /// <summary>
    /// Defaults to -1, like FfRevealIndex and CandidateIntroSlideIndex, so a missing value cannot
    /// be mistaken for the first entry.
    /// </summary>
    [JsonPropertyName("closing_payout_index")] public int ClosingPayoutIndex { get; set; } = -1;
    [JsonPropertyName("ff_stage")] public int FfStage { get; set; }
    [JsonPropertyName("ff_reveal_index")] public int FfRevealIndex { get; set; } = -1;
    [JsonPropertyName("candidate_intro_stage")] public int CandidateIntroStage { get; set; }
    [JsonPropertyName("candidate_intro_slide_index")] public int CandidateIntroSlideIndex { get; set; } = -1;
    /// <summary>Pre-game name/city slides.</summary>
    [JsonPropertyName("candidate_intro_candidates")] public CandidateIntroSlideDto[]? CandidateIntroCandidates { get; set; }
    /// <summary>Moderator hints for remote / external display.</summary>
    [JsonPropertyName("gameplay_moderator_hints")] public System.Collections.Generic.Dictionary<string, string>? GameplayModeratorHints { get; set; }
    /// <summary>50/50 preview line.</summary>
    [JsonPropertyName("fiftyfifty_hint")] public string? FiftyFiftyHint { get; set; }
    [JsonPropertyName("post_flow_stage")] public string? PostFlowStage { get; set; }
    [JsonPropertyName("ff_question")] public Domain.FastestFinger.FastestFingerQuestion? FfQuestion { get; set; }
    [JsonPropertyName("ff_result")] public Domain.FastestFinger.FastestFingerResult? FfResult { get; set; }
    [JsonPropertyName("ff_overlay_hint")] public string? FfOverlayHint { get; set; }
    [JsonPropertyName("ff_has_winner")] public bool FfHasWinner { get; set; }
    [JsonPropertyName("hotseat_winner_selection_time")] public string? HotseatWinnerSelectionTime { get; set; }
    [JsonPropertyName("ff_session")] public long FfSession { get; set; }
    [JsonPropertyName("closing_payouts")] public ClosingPayoutsResponse? ClosingPayouts { get; set; }
    [JsonPropertyName("ad_break_payload")] public JsonElement? AdBreakPayload { get; set; }
    [JsonPropertyName("closing_complete")] public bool ClosingComplete { get; set; }
    [JsonPropertyName("closing_screen")] public string? ClosingScreen { get; set; }
}

/// <summary>
/// Server variant of the current session (`variant_id` + optional key).
/// </summary>
public static class SessionVariantContext
{
    /// <summary>
    /// Static, so each process holds one variant at a time; each Set replaces it and Clear resets
    /// it.
    /// </summary>
    public static int VariantId { get; private set; }
    public static string VariantKey { get; private set; } = string.Empty;
    public static void Set(int variantId, string? variantKey)
    {
        // Ids of zero or below become 0 and a null key becomes empty, e.g. Set(-3, " k ") stores 0
        // and "k".
        VariantId = variantId > 0 ? variantId : 0;
        VariantKey = (variantKey ?? string.Empty).Trim();
    }

    /// <summary>When only the id is known, map it via the bootstrap package.</summary>
    public static string? TryGetVariantKey()
    {
        // A stored non-blank key is returned even when VariantId is 0.
        if (!string.IsNullOrWhiteSpace(VariantKey))
            return VariantKey;
        // With no key and no positive id there is nothing to look up, so the result is null.
        if (VariantId <= 0)
            return null;
        var p = Licensing.ClientBootstrapContext.FindPackageByVariantId(VariantId);
        // Returns the package's key trimmed, or null when no package matches or its key is blank.
        return string.IsNullOrWhiteSpace(p?.VariantKey) ? null : p!.VariantKey.Trim();
    }

    public static void Clear()
    {
        VariantId = 0;
        VariantKey = string.Empty;
    }
}
