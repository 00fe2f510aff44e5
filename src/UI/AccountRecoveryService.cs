/*
 * Sends one of two account-recovery requests (look up the username, or request a temporary
 * password) to the server's recovery endpoint and turns the reply into a RecoveryResult. Both
 * public methods go through PostAsync. PostAsync normalizes the email, adds the device id, posts
 * the JSON body and returns a failure result with a message in place of most exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

/// <summary>Zugang wiederherstellen: Benutzernamen nachschlagen oder ein temporäres Passwort anfordern.</summary>
public static class AccountRecoveryService
{
    /// <summary>
    /// One client is shared by every call. Its 15-second timeout ends a hanging request with an
    /// exception, which PostAsync's catch turns into the connection message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Task<RecoveryResult> LookupUsernameAsync(string email) => PostAsync("lookup_username", email);

    public static Task<RecoveryResult> RequestPasswordResetAsync(string email) => PostAsync("request_password_reset", email);

    private static async Task<RecoveryResult> PostAsync(string action, string email)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["action"] = action,
            ["email"] = email.Trim().ToLowerInvariant(),
            ["device_id"] = HardwareIdService.GetDeviceId()
        });
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(ApiEndpoints.Combine("client_account_recovery.php"), content).ConfigureAwait(false);
            // The HTTP status is not checked, so the body of an error response is still
            // deserialized like a normal reply.
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body that is the JSON literal null gives the empty-answer message. An empty or
            // malformed body throws JsonException, which lands in the catch below.
            return JsonSerializer.Deserialize<RecoveryResult>(json)
                   ?? new RecoveryResult { Message = "Leere Antwort vom Server." };
        }
        catch
        {
            // Every exception ends here, whether it is a timeout, a network error or unparsable
            // JSON, so all of them show the connection message with Ok left false.
            return new RecoveryResult { Message = "Das Spiel benötigt eine aktive Internetverbindung." };
        }
    }

    public sealed class RecoveryResult
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
        [JsonPropertyName("recognized")] public bool Recognized { get; set; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    }
}
