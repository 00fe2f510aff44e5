/*
 * Defines the JSON shapes of the phone-lifeline poll and the dial command nested in it, plus
 * helpers that turn a payload into a text overlay. ResolveStageMode normalizes a stage mode first.
 * ApplyTextOverlay then either speaks the intro or answer text on the view or clears the overlay
 * for audio-like modes. The helpers hold no state.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// PhonerLiteBridge.TryDialAsync acts on this only when Provider equals "phonerlite", ignoring
/// case, and Number is non-empty after trimming.
/// </summary>
public sealed class PhoneDialCommand
{
    [JsonPropertyName("number")]
    public string? Number { get; set; }

    [JsonPropertyName("friend_name")]
    public string? FriendName { get; set; }

    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    [JsonPropertyName("call_id")]
    public string? CallId { get; set; }
}

/// <summary>Nutzlast vom Telefon-Joker-Poll.</summary>
public sealed class PhoneLifelinePayload
{
    [JsonPropertyName("phone_mode")]
    public string? PhoneMode { get; set; }

    [JsonPropertyName("phase")]
    public string? Phase { get; set; }

    [JsonPropertyName("show_contact_picker")]
    public bool ShowContactPicker { get; set; }

    [JsonPropertyName("contacts")]
    public List<PhoneContactDisplay>? Contacts { get; set; }

    [JsonPropertyName("selected_contact")]
    public PhoneContactDisplay? SelectedContact { get; set; }

    [JsonPropertyName("dial_command")]
    public PhoneDialCommand? DialCommand { get; set; }

    [JsonPropertyName("countdown_active")]
    public bool CountdownActive { get; set; }

    /// <summary>
    /// Missing countdown keys read 0 and false, so an absent countdown looks inactive.
    /// </summary>
    [JsonPropertyName("countdown_seconds_remaining")]
    public int CountdownSecondsRemaining { get; set; }

    /// <summary>Wanduhr (Unix-ms), zu der der Countdown endet.</summary>
    [JsonPropertyName("countdown_ends_at_unix_ms")]
    public long CountdownEndsAtUnixMs { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("intro_text")]
    public string? IntroText { get; set; }

    [JsonPropertyName("intro_audio_url")]
    public string? IntroAudioUrl { get; set; }

    [JsonPropertyName("audio_url")]
    public string? AudioUrl { get; set; }

    /// <summary>Überblendungsmodus: <c>audio</c> | <c>text</c> | <c>acoustic</c> | <c>live</c>.</summary>
    [JsonPropertyName("intro_stage_mode")]
    public string? IntroStageMode { get; set; }

    [JsonPropertyName("answer_stage_mode")]
    public string? AnswerStageMode { get; set; }

    [JsonPropertyName("intro_ready_for_answer")]
    public bool IntroReadyForAnswer { get; set; }

    [JsonPropertyName("advance_hint")]
    public string? AdvanceHint { get; set; }

    [JsonPropertyName("phoner_audio_url")]
    public string? PhonerAudioUrl { get; set; }

    [JsonPropertyName("phoner_audio_seq")]
    public int PhonerAudioSeq { get; set; }

    [JsonPropertyName("phoner_audio_active")]
    public bool PhonerAudioActive { get; set; }

    [JsonPropertyName("real_call_status")]
    public string? RealCallStatus { get; set; }

    [JsonPropertyName("dial_pending")]
    public bool DialPending { get; set; }

    [JsonPropertyName("regie_pause_ms")]
    public int RegiePauseMs { get; set; }

    [JsonPropertyName("text_fallback")]
    public bool TextFallback { get; set; }

    [JsonPropertyName("budget_exceeded")]
    public bool BudgetExceeded { get; set; }
}

/// <summary>Pure helpers — ohne WPF-Referenzen.</summary>
internal static class PhoneLifelineUiHelper
{
    /// <summary>
    /// Known modes pass through trimmed and lowercased; anything else falls back on the URL. For
    /// example, " Audio " gives "audio", null with a URL gives "audio", and "video" without a URL
    /// gives "text".
    /// </summary>
    internal static string ResolveStageMode(string? stageMode, string? audioUrl)
    {
        var m = (stageMode ?? string.Empty).Trim().ToLowerInvariant();
        if (m is "text" or "audio" or "acoustic" or "live")
            return m;
        if (!string.IsNullOrWhiteSpace(audioUrl))
            return "audio";
        return "text";
    }

    internal static void ApplyTextOverlay(
        Presentation.IGameView view,
        PhoneLifelinePayload payload,
        string phase,
        string introMode,
        string answerMode)
    {
        // Phases other than intro and answer leave the view untouched.
        if (phase != "intro" && phase != "answer")
            return;
        var stageMode = phase == "intro" ? introMode : answerMode;
        // The text check ignores case, but the hide check compares exact lowercase strings, which
        // ResolveStageMode output satisfies. Any other mode returns without changes.
        if (!string.Equals(stageMode, "text", System.StringComparison.OrdinalIgnoreCase))
        {
            // audio / acoustic → Fallback-Text-Block wegräumen.
            if (stageMode is "audio" or "acoustic" or "live")
            {
                try { view.HideLifelineOverlay(); }
                catch { }
            }
            return;
        }

        // The intro falls back to Message when IntroText is blank; the answer phase uses Message
        // alone.
        var text = phase == "intro"
            ? FirstNonEmpty(payload.IntroText, payload.Message)
            : payload.Message;
        // Blank text means nothing is spoken and the overlay stays as it is.
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Both stage modes are passed along unchanged, with OutputMode fixed to text.
        view.SpeakPhone(new PhoneResult
        {
            Message = text,
            IntroText = payload.IntroText,
            Mode = payload.PhoneMode,
            OutputMode = "text",
            IntroStageMode = introMode,
            AnswerStageMode = answerMode,
        });
    }

    /// <summary>
    /// A whitespace-only string counts as empty; the chosen string is returned as is, untrimmed.
    /// </summary>
    private static string? FirstNonEmpty(string? a, string? b)
    {
        if (!string.IsNullOrWhiteSpace(a))
            return a;
        if (!string.IsNullOrWhiteSpace(b))
            return b;
        return null;
    }
}
