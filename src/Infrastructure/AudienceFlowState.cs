/*
 * Data shape of the server's audience-lifeline state: an ok/error outcome, a raw phase string, a
 * done flag, an optional vote result, and one audio URL for each of the read, vote and result
 * phases. Snake_case JSON names are mapped through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Server-Zustand des Publikumsjoker-Ablaufs (Phase, Ergebnis, Audio-URLs je Phase).
/// </summary>
public sealed class AudienceFlowState
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>
    /// Kept as the server sends it; no normalization to the parser's phase names happens here.
    /// </summary>
    [JsonPropertyName("phase")] public string? Phase { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }
    [JsonPropertyName("result")] public AudienceResult? Result { get; set; }
    [JsonPropertyName("read_audio_url")] public string? ReadAudioUrl { get; set; }
    [JsonPropertyName("vote_audio_url")] public string? VoteAudioUrl { get; set; }
    [JsonPropertyName("result_audio_url")] public string? ResultAudioUrl { get; set; }
}
