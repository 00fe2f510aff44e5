/*
 * Sends and fetches the shared display state for passive TV clients through the
 * remote_display_state.php endpoint. Push serializes a RemoteDisplayState with snake_case JSON
 * names and posts it in the background without waiting. PullAsync fetches an envelope, returns its
 * ServerGameState, and maps failures and empty menu states to null. One static HttpClient with a 5
 * s timeout serves all instances.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Property initializers act as defaults: fields absent from incoming JSON keep "menu", -1 or empty
/// arrays instead of 0 or null.
/// </summary>
public class RemoteDisplayState
{
    [JsonPropertyName("session_id")]
    public int SessionId
    {
        get;
        set;
    }

    [JsonPropertyName("seq")]
    public long Seq
    {
        get;
        set;
    }

    [JsonPropertyName("screen")]
    public string Screen
    {
        get;
        set;
    } = "menu";

    /// <summary>
    /// -1 is the default and appears before any value is assigned, unlike the 0 an int would
    /// otherwise hold.
    /// </summary>
    [JsonPropertyName("level_index")]
    public int LevelIndex
    {
        get;
        set;
    } = -1;

    [JsonPropertyName("question")]
    public RemoteDisplayQuestion Question
    {
        get;
        set;
    }

    [JsonPropertyName("reveal_step")]
    public int RevealStep
    {
        get;
        set;
    }

    /// <summary>
    /// Answer-index fields default to -1, so index 0 stays distinguishable from "not set".
    /// </summary>
    [JsonPropertyName("locked_answer")]
    public int LockedAnswer
    {
        get;
        set;
    } = -1;

    [JsonPropertyName("correct_answer")]
    public int CorrectAnswer
    {
        get;
        set;
    } = -1;

    [JsonPropertyName("wrong_answer")]
    public int WrongAnswer
    {
        get;
        set;
    } = -1;

    [JsonPropertyName("eliminated_answers")]
    public int[] EliminatedAnswers
    {
        get;
        set;
    } = Array.Empty<int>();

    [JsonPropertyName("lifelines_used")]
    public string[] LifelinesUsed
    {
        get;
        set;
    } = Array.Empty<string>();

    [JsonPropertyName("payout_level")]
    public int PayoutLevel
    {
        get;
        set;
    } = -1;

    [JsonPropertyName("payout_amount")]
    public int PayoutAmount
    {
        get;
        set;
    }

    [JsonPropertyName("earned_payout_amount")]
    public int EarnedPayoutAmount
    {
        get;
        set;
    }

    [JsonPropertyName("earned_payout_visible")]
    public bool EarnedPayoutVisible
    {
        get;
        set;
    }

    [JsonPropertyName("earned_payout_level")]
    public int EarnedPayoutLevel
    {
        get;
        set;
    } = -1;

    [JsonPropertyName("question_amount_text")]
    public string QuestionAmountText
    {
        get;
        set;
    }

    [JsonPropertyName("phase")]
    public string Phase
    {
        get;
        set;
    } = string.Empty;

    [JsonPropertyName("allowed_actions")]
    public string[] AllowedActions
    {
        get;
        set;
    } = Array.Empty<string>();

    [JsonPropertyName("inputs_enabled")]
    public bool InputsEnabled
    {
        get;
        set;
    }

    [JsonPropertyName("audio_commands")]
    public ServerAudioCommand[] AudioCommands
    {
        get;
        set;
    } = Array.Empty<ServerAudioCommand>();
}

public sealed class RemoteDisplayQuestion
{
    [JsonPropertyName("id")]
    public int Id
    {
        get;
        set;
    }

    [JsonPropertyName("level")]
    public int Level
    {
        get;
        set;
    }

    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("a")]
    public string A { get; set; } = string.Empty;

    [JsonPropertyName("b")]
    public string B { get; set; } = string.Empty;

    [JsonPropertyName("c")]
    public string C { get; set; } = string.Empty;

    [JsonPropertyName("d")]
    public string D { get; set; } = string.Empty;

    [JsonPropertyName("correct")]
    public string Correct
    {
        get;
        set;
    }

    [JsonPropertyName("erklaerung")]
    public string Erklaerung
    {
        get;
        set;
    }
}

/// <summary>Push/Pull für passive TV-Clients.</summary>
public sealed class RemoteDisplayStateClient
{
    /// <summary>
    /// Shared by every instance and used for every Push and Pull; the 5 s timeout bounds each
    /// request, after which Push logs and Pull returns null.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    /// <summary>
    /// Case-insensitive names on read; on write, null properties such as a missing question are
    /// left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _url;

    public RemoteDisplayStateClient()
    {
        _url = ApiEndpoints.Combine("remote_display_state.php");
    }

    public void Push(RemoteDisplayState state)
    {
        // Serialized on the caller's thread before Task.Run, so changes to the state object after
        // Push returns do not alter what is sent.
        string json = JsonSerializer.Serialize(state, _jsonOpts);
        _ = Task.Run(async () =>
        {
            try
            {
                using StringContent content = new(json, Encoding.UTF8, "application/json");
                // The response is not inspected; only thrown exceptions, such as network errors or
                // timeouts, are logged.
                await _http.PostAsync(_url, content).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("RemoteDisplayStateClient.Push failed: {0}", ex.Message);
            }
        });
    }

    public async Task<ServerGameState> PullAsync(int sessionId = 0)
    {
        try
        {
            // A session id of 0 or less requests the endpoint without a query string.
            string url = sessionId > 0 ? $"{_url}?session_id={sessionId}" : _url;
            string raw = await _http.GetStringAsync(url).ConfigureAwait(false);
            PullEnvelope envelope = JsonSerializer.Deserialize<PullEnvelope>(raw, _jsonOpts);
            if (envelope?.State == null)
            {
                return null;
            }

            ServerGameState state = envelope.State;
            // Any sequence number, session id or question means a real state. Otherwise a state
            // whose screen is empty or "menu" (trimmed, any case) counts as nothing: seq 0,
            // session 0, no question and screen " Menu " gives null.
            if (state.Seq > 0 || state.SessionId > 0 || state.Question != null)
            {
                return state;
            }

            string screen = (state.Screen ?? string.Empty).Trim().ToLowerInvariant();
            return screen is "menu" or "" ? null : state;
        }
        catch
        {
            // Network, HTTP and JSON failures all return null, the same result as an empty state.
            return null;
        }
    }

    /// <summary>
    /// Same as PullAsync with session id 0, which omits the session_id parameter.
    /// </summary>
    public async Task<ServerGameState> PullLatestAsync()
    {
        return await PullAsync(0).ConfigureAwait(false);
    }

    private sealed class PullEnvelope
    {
        [JsonPropertyName("ok")]
        public bool Ok
        {
            get;
            set;
        }

        [JsonPropertyName("state")]
        public ServerGameState State
        {
            get;
            set;
        }
    }
}
