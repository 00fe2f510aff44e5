/*
 * Describes one audio instruction received as JSON: an optional URL or key to play, plus flags to
 * stop, pause, resume, loop, overlay or crossfade sounds and to hide display elements.
 * ApplauseLayerModel adds a delay, key and volume for each layer of applause built from several
 * parts. Both types only hold data, so any meaning of flag combinations comes from the code that
 * reads them.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Server-driven audio trigger for external display / remote control.
/// </summary>
public sealed class ServerAudioCommand
{
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>
    /// A missing "delay_ms" reads as 0, as does "fade_ms" below.
    /// </summary>
    [JsonPropertyName("delay_ms")] public int DelayMs { get; set; }
    [JsonPropertyName("stop_music")] public bool StopMusic { get; set; }
    [JsonPropertyName("pause_music")] public bool PauseMusic { get; set; }
    [JsonPropertyName("resume_music")] public bool ResumeMusic { get; set; }
    [JsonPropertyName("loop")] public bool Loop { get; set; }
    [JsonPropertyName("overlay")] public bool Overlay { get; set; }
    [JsonPropertyName("segment_handoff")] public bool SegmentHandoff { get; set; }
    [JsonPropertyName("stop_overlay")] public bool StopOverlay { get; set; }
    [JsonPropertyName("stop_applause")] public bool StopApplause { get; set; }
    [JsonPropertyName("soft")] public bool Soft { get; set; }
    [JsonPropertyName("fade_ms")] public int FadeMs { get; set; }
    /// <summary>Applause SFX loop.</summary>
    [JsonPropertyName("sfx_loop")] public bool SfxLoop { get; set; }
    [JsonPropertyName("stop_sfx_loop")] public bool StopSfxLoop { get; set; }
    [JsonPropertyName("crossfade_sfx_loop")] public bool CrossfadeSfxLoop { get; set; }
    [JsonPropertyName("crossfade_sfx_oneshot")] public bool CrossfadeSfxOneshot { get; set; }
    [JsonPropertyName("applause_keys")] public string[]? ApplauseKeys { get; set; }
    /// <summary>
    /// Both applause arrays are nullable, so a missing property gives null rather than an empty
    /// array.
    /// </summary>
    [JsonPropertyName("applause_layers")] public ApplauseLayerModel[]? ApplauseLayers { get; set; }
    [JsonPropertyName("ui_blackout")] public bool UiBlackout { get; set; }
    /// <summary>Hide K.I.P banner.</summary>
    [JsonPropertyName("hide_kip")] public bool HideKip { get; set; }
    [JsonPropertyName("hide_payout_overlay")] public bool HidePayoutOverlay { get; set; }
    /// <summary>
    /// Unlike the nullable Url, Key starts as an empty string when "key" is absent.
    /// </summary>
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1f only when "volume" is absent; any sent number, including one above 1 or below
    /// 0, is kept as is.
    /// </summary>
    [JsonPropertyName("volume")] public float Volume { get; set; } = 1f;
}

public sealed class ApplauseLayerModel
{
    [JsonPropertyName("delay_ms")] public int DelayMs { get; set; }
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("volume")] public float Volume { get; set; } = 1f;
}
