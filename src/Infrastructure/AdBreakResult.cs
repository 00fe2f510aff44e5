/*
 * Holds the JSON reply of the ad-break trigger call, bound by System.Text.Json through the
 * JsonPropertyName attributes, which map each snake_case key to a property. The type carries no
 * logic: it bundles session and level position, ad flags, mode and video settings, teaser and
 * ad-box texts, host labels, question numbers and an error string. Keys missing from the reply
 * keep the C# defaults, so ints read 0, bools read false and strings read null.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Antwort von <c>POST /apps/game/ads/trigger</c> (Claim-Boxen inkl. optional Video).</summary>
public sealed class AdBreakResult
{
    /// <summary>
    /// Ok and Error are read independently; nothing in this type makes one imply the other.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("session_id")]
    public int SessionId { get; set; }

    [JsonPropertyName("question_id")]
    public int QuestionId { get; set; }

    /// <summary>
    /// LevelIndex and TotalLevels arrive as raw numbers; no range or relation between them is
    /// checked here.
    /// </summary>
    [JsonPropertyName("level_index")]
    public int LevelIndex { get; set; }

    [JsonPropertyName("total_levels")]
    public int TotalLevels { get; set; }

    [JsonPropertyName("is_german_variant")]
    public bool IsGermanVariant { get; set; }

    [JsonPropertyName("is_answer_locked")]
    public bool IsAnswerLocked { get; set; }

    [JsonPropertyName("allow_ad")]
    public bool AllowAd { get; set; }

    /// <summary>
    /// AllowAd and AutoTrigger are separate flags, and each reads false when its key is absent.
    /// </summary>
    [JsonPropertyName("auto_trigger")]
    public bool AutoTrigger { get; set; }

    /// <summary>bchallenge | console | stupid | organisation</summary>
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    /// <summary>small | big (Serverlogik)</summary>
    [JsonPropertyName("block_type")]
    public string? BlockType { get; set; }

    /// <summary>skyvision | youtube | none — getrennt von <see cref="Mode"/>.</summary>
    [JsonPropertyName("video_engine")]
    public string? VideoEngine { get; set; }

    /// <summary>Primär; leer erlaubt.</summary>
    [JsonPropertyName("video_url")]
    public string? VideoUrl { get; set; }

    /// <summary>Optionale Playlist; leer = nur <see cref="VideoUrl"/> verwenden.</summary>
    [JsonPropertyName("video_urls")]
    public string[] VideoUrls { get; set; } = System.Array.Empty<string>();

    /// <summary>Optional: Soll-Spieldauer in Sekunden; <c>0</c> = nicht gesetzt.</summary>
    [JsonPropertyName("ad_duration")]
    public int AdDuration { get; set; }

    /// <summary>
    /// The teaser and ad-box strings below are display texts taken as sent, and any of them may be
    /// null.
    /// </summary>
    [JsonPropertyName("teaser_top_left")]
    public string? TeaserTopLeft { get; set; }

    [JsonPropertyName("teaser_line_1")]
    public string? TeaserLine1 { get; set; }

    [JsonPropertyName("teaser_line_2")]
    public string? TeaserLine2 { get; set; }

    [JsonPropertyName("teaser_line_3")]
    public string? TeaserLine3 { get; set; }

    [JsonPropertyName("teaser_prize")]
    public string? TeaserPrize { get; set; }

    [JsonPropertyName("ad_box_title")]
    public string? AdBoxTitle { get; set; }

    [JsonPropertyName("ad_box_sms_line")]
    public string? AdBoxSmsLine { get; set; }

    [JsonPropertyName("ad_box_phone_line")]
    public string? AdBoxPhoneLine { get; set; }

    [JsonPropertyName("ad_box_price_line")]
    public string? AdBoxPriceLine { get; set; }

    [JsonPropertyName("ad_box_prize_line")]
    public string? AdBoxPrizeLine { get; set; }

    [JsonPropertyName("host_notice_prefix")]
    public string? HostNoticePrefix { get; set; }

    /// <summary>Rail „Kleiner/Großer“ (3er-Studio); vom Server.</summary>
    [JsonPropertyName("host_block_label_small")]
    public string? HostBlockLabelSmall { get; set; }

    [JsonPropertyName("host_block_label_big")]
    public string? HostBlockLabelBig { get; set; }

    /// <summary>
    /// SmallQuestion, BigQuestion1 and BigQuestion2 read 0 when the server omits them, which is the
    /// same value as an explicit zero.
    /// </summary>
    [JsonPropertyName("small_question")]
    public int SmallQuestion { get; set; }

    [JsonPropertyName("big_question1")]
    public int BigQuestion1 { get; set; }

    [JsonPropertyName("big_question2")]
    public int BigQuestion2 { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
