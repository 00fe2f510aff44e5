using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Ergebnis des Publikumsjokers, wie der Server es liefert: Prozente A–D und Zahl der Abstimmenden.</summary>
public sealed class AudienceResult
{
    [JsonPropertyName("percents")] public int[] Percents { get; set; } = [];
    [JsonPropertyName("total_voters")] public int TotalVoters { get; set; }
}

/// <summary>
/// Ergebnis des Telefonjokers, wie der Server es liefert: Text und Audio von Anruf-Einleitung und Antwort,
/// empfohlener Buchstabe und die Ausgabeart (text, audio, human, mixed) je Abschnitt.
/// </summary>
public sealed class PhoneResult
{
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("intro_text")] public string? IntroText { get; set; }
    [JsonPropertyName("intro_audio_url")] public string? IntroAudioUrl { get; set; }
    [JsonPropertyName("audio_url")] public string? AudioUrl { get; set; }
    [JsonPropertyName("suggested_letter")] public string? SuggestedLetter { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("output_mode")] public string? OutputMode { get; set; }
    [JsonPropertyName("intro_stage_mode")] public string? IntroStageMode { get; set; }
    [JsonPropertyName("answer_stage_mode")] public string? AnswerStageMode { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
