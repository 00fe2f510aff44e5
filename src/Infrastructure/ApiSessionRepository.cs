/*
 * Creates and ends server sessions by posting JSON to session.php. Both actions build a dictionary
 * with an "action" key, serialize it, and send it through LicensedHttp on one static HttpClient
 * shared by all instances. The reply is read as SessionResponse. Creation checks that reply and
 * returns the session id, while ending ignores what the reply says.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure
{
    /// <summary>Legt Server-Sessions an (session.php) und beendet sie.</summary>
    public sealed class ApiSessionRepository
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public async Task<long> CreateSessionAsync(
            string hostName,
            bool isTest,
            string licenseEmail,
            int? variantId,
            string licenseSerial,
            bool licenseMaster,
            CancellationToken ct)
        {
            // A null variantId is serialized as JSON null under "variant_id", not left out.
            var result = await PostAsync(new Dictionary<string, object?>
            {
                ["action"] = "create",
                ["host_name"] = hostName,
                ["is_test"] = isTest,
                ["license_email"] = licenseEmail,
                ["variant_id"] = variantId,
                ["license_serial"] = licenseSerial,
                ["license_master"] = licenseMaster
            }, ct).ConfigureAwait(false);

            // A null reply (body "null") and ok=false both throw; when the server sends no
            // message, a fixed fallback text is used.
            if (result?.Ok != true)
                throw new InvalidOperationException("session.php: " + (result?.Message ?? "keine Session-ID"));
            return result.SessionId;
        }

        /// <summary>
        /// The reply is parsed but not checked, so a server-side refusal goes unnoticed; only HTTP
        /// or JSON exceptions reach the caller.
        /// </summary>
        public Task EndSessionAsync(int sessionId, CancellationToken ct)
            => PostAsync(new Dictionary<string, object?> { ["action"] = "end", ["session_id"] = sessionId }, ct);

        private static async Task<SessionResponse?> PostAsync(Dictionary<string, object?> body, CancellationToken ct)
        {
            using var response = await LicensedHttp.PostJsonAsync(
                Http, ApiEndpoints.Combine("session.php"), JsonSerializer.Serialize(body), ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // No serializer options here, so the reply's property names must match the
            // JsonPropertyName attributes exactly, including case.
            return JsonSerializer.Deserialize<SessionResponse>(json);
        }

        private sealed class SessionResponse
        {
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("session_id")] public long SessionId { get; set; }
            [JsonPropertyName("message")] public string? Message { get; set; }
        }
    }
}
