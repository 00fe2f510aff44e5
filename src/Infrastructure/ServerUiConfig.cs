/*
 * Holds the UI part of the server state: the screen to show, visibility flags for the money
 * ladder, payout overlay and time block, input and answer-timer state, and an admin control
 * message. ServerGameState carries it in its "ui_config" property. Each member is a plain property
 * mapped to JSON, and the defaults apply only when that property is missing.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

public sealed class ServerUiConfig
{
    /// <summary>
    /// A missing "screen" gives "menu", so even a minimal config names a screen.
    /// </summary>
    [JsonPropertyName("screen")] public string Screen { get; set; } = "menu";
    /// <summary>
    /// Defaults to -1 when absent, which keeps it apart from level 0.
    /// </summary>
    [JsonPropertyName("payout_level")] public int PayoutLevel { get; set; } = -1;
    [JsonPropertyName("design_preset")] public string? DesignPreset { get; set; }
    [JsonPropertyName("money_ladder_visible")] public bool MoneyLadderVisible { get; set; }
    [JsonPropertyName("rules_mode")] public bool RulesMode { get; set; }
    [JsonPropertyName("audience_money_tree_visible")] public bool AudienceMoneyTreeVisible { get; set; }
    [JsonPropertyName("phone_contact_picker")] public bool PhoneContactPicker { get; set; }
    [JsonPropertyName("question_amount_visible")] public bool QuestionAmountVisible { get; set; }
    [JsonPropertyName("inputs_enabled")] public bool InputsEnabled { get; set; }
    [JsonPropertyName("answer_timer_active")] public bool AnswerTimerActive { get; set; }
    [JsonPropertyName("answer_timer_paused")] public bool AnswerTimerPaused { get; set; }
    /// <summary>
    /// An absolute end time in Unix milliseconds, not a remaining duration; a long because such
    /// values exceed the int range, and 0 when absent.
    /// </summary>
    [JsonPropertyName("answer_timer_ends_at_unix_ms")] public long AnswerTimerEndsAtUnixMs { get; set; }
    [JsonPropertyName("hs_time_block_visible")] public bool HsTimeBlockVisible { get; set; }
    [JsonPropertyName("hs_time_block_key")] public string? HsTimeBlockKey { get; set; }
    [JsonPropertyName("hs_time_block_label")] public string? HsTimeBlockLabel { get; set; }
    /// <summary>
    /// Both bounds are taken as sent; nothing here checks their order or range.
    /// </summary>
    [JsonPropertyName("hs_time_block_level_from")] public int HsTimeBlockLevelFrom { get; set; }
    [JsonPropertyName("hs_time_block_level_to")] public int HsTimeBlockLevelTo { get; set; }
    [JsonPropertyName("payout_overlay_visible")] public bool PayoutOverlayVisible { get; set; }
    [JsonPropertyName("payout_audience_only")] public bool PayoutAudienceOnly { get; set; }
    /// <summary>
    /// An int, so the amount is a whole number; 0 when absent.
    /// </summary>
    [JsonPropertyName("payout_amount")] public int PayoutAmount { get; set; }
    [JsonPropertyName("host_lock_indicator_visible")] public bool HostLockIndicatorVisible { get; set; }
    [JsonPropertyName("admin_control_active")] public bool AdminControlActive { get; set; }
    [JsonPropertyName("admin_control_message")] public string? AdminControlMessage { get; set; }
    /// <summary>Full-screen black after wrong answer.</summary>
    [JsonPropertyName("post_wrong_blackout")] public bool PostWrongBlackout { get; set; }
}
