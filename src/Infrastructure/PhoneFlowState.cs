/*
 * Maps the server's phone lifeline flow reply, where absent fields default to false, zero or null.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Server-Zustand des Telefonjoker-Ablaufs (Phase, Ergebnis, Antwort-Countdown).
/// </summary>
public sealed class PhoneFlowState
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("phase")] public string? Phase { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }
    [JsonPropertyName("result")] public PhoneResult? Result { get; set; }
    [JsonPropertyName("countdown_active")] public bool CountdownActive { get; set; }
    /// <summary>
    /// Whole seconds left on the answer countdown; meaningful only while CountdownActive is true.
    /// </summary>
    [JsonPropertyName("countdown_seconds_remaining")] public int CountdownSecondsRemaining { get; set; }
}
