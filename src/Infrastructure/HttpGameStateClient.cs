/*
 * Reads the server game state for a session and posts host intents, both through LicensedHttp on a
 * shared client with a 10-second timeout. Replies are parsed into GameStateEnvelope with
 * case-insensitive names. Failures are logged and turned into a null state or an ok=false
 * envelope, while a cancellation requested through the caller's token is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Liest den Server-Spielzustand (seit seq) und sendet Host-Intents an den Server.
/// </summary>
public sealed class HttpGameStateClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Zustand der Session; null, wenn seit <paramref name="sinceSeq"/> nichts Neues vorliegt oder der Abruf fehlschlägt.</summary>
    public async Task<ServerGameState?> GetStateAsync(int sessionId, long sinceSeq, CancellationToken ct = default)
    {
        try
        {
            // Negative sequence numbers are clamped, so since_seq -5 is sent as 0.
            var url = ApiEndpoints.Combine(
                "game_state.php?session_id=" + sessionId + "&since_seq=" + Math.Max(0, sinceSeq));
            var json = await LicensedHttp.GetStringAsync(Http, url, ct).ConfigureAwait(false);
            var envelope = JsonSerializer.Deserialize<GameStateEnvelope>(json, JsonOpts);
            // A null envelope, ok false and a missing state all yield null, so callers cannot tell
            // "nothing new" from a server-side error here.
            return envelope?.Ok == true ? envelope.State : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("HttpGameStateClient.GetStateAsync failed: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>Sendet einen Intent; das Ergebnis trägt den neuen Zustand oder die Fehlermeldung des Servers.</summary>
    public async Task<GameStateEnvelope?> SendIntentAsync(
        int sessionId,
        string intent,
        IReadOnlyDictionary<string, object?>? payload,
        CancellationToken ct = default)
    {
        try
        {
            var body = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["session_id"] = sessionId,
                ["intent"] = intent,
                ["payload"] = payload ?? new Dictionary<string, object?>(),
            });
            using var response = await LicensedHttp.PostJsonAsync(Http, ApiEndpoints.Combine("game_intent.php"), body, ct)
                .ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The reply body is deserialized directly, so the server's ok, state and error reach
            // the caller as sent; a JSON null body yields null.
            return JsonSerializer.Deserialize<GameStateEnvelope>(json, JsonOpts);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warn("HttpGameStateClient.SendIntentAsync failed: {0}", ex.Message);
            // Unlike GetStateAsync, a failure returns a non-null envelope with ok false and the
            // exception message as the error.
            return new GameStateEnvelope { Ok = false, Error = ex.Message };
        }
    }

    public sealed class GameStateEnvelope
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("state")] public ServerGameState? State { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
