/*
 * Asks the login server, with a GET request, whether an email is registered and returns the reply
 * only when the server marks it ok; otherwise the result is null. Network errors, the 8-second
 * timeout, cancellation and malformed JSON are not caught here and reach the caller as exceptions.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

/// <summary>Fragt beim Anmeldeserver ab, ob zu einer E-Mail eine Registrierung besteht (Anzeigename, Status).</summary>
public static class LoginHintService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static async Task<LoginHint?> TryFetchAsync(string email, CancellationToken ct)
    {
        // The email is trimmed, lower-cased and URL-escaped, so a "+" or "&" in the address stays
        // inside the query value.
        var url = ApiEndpoints.Combine("client_login_hint.php?email=" + Uri.EscapeDataString(email.Trim().ToLowerInvariant()));
        // GetStringAsync throws HttpRequestException on a non-success status. Cancelling the token
        // or hitting the timeout throws TaskCanceledException.
        var json = await Http.GetStringAsync(url, ct).ConfigureAwait(false);
        var hint = JsonSerializer.Deserialize<LoginHint>(json);
        // A reply with ok false and a body of JSON null both give null.
        return hint?.Ok == true ? hint : null;
    }

    public sealed class LoginHint
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
        [JsonPropertyName("registration_status")] public string? RegistrationStatus { get; set; }
        [JsonPropertyName("can_login")] public bool CanLogin { get; set; }
    }
}
