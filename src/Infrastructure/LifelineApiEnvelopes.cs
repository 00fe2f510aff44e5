/*
 * Response shapes for three lifeline API calls, each mapped to lowercase snake_case JSON names and
 * carrying an ok flag plus an optional error message.
 */
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Antwort von <see cref="ILifelineApi.GetCurrentGameStateAsync"/>: gemeinsamer gameState-Server-Body.</summary>
public sealed class CurrentGameStateEnvelope
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Same state shape as the polling endpoint returns.
    /// </summary>
    [JsonPropertyName("state")] public ServerGameState? State { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>Antwort von <see cref="ILifelineApi.GetModeratorNoteAsync"/>.</summary>
public sealed class ModeratorNoteEnvelope
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    /// <summary>
    /// Kept as the raw string the server sends; it is not parsed into a date here.
    /// </summary>
    [JsonPropertyName("hint_updated_at")] public string? HintUpdatedAt { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>Antwort von <see cref="ILifelineApi.SendModeratorReplyAsync"/>.</summary>
public sealed class ModeratorReplyResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
