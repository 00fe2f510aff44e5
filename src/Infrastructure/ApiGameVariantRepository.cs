/*
 * Fetches game variants from the server. Each public method names a relative route, some with a
 * variant_id query, and passes it to one generic GET. That GET resolves the route with
 * ApiEndpoints.Combine, sends it through LicensedHttp on the instance's own HttpClient, and
 * deserializes the JSON body case-insensitively into the expected response type. A body that
 * deserializes to null becomes an InvalidOperationException naming the route. Dispose releases
 * that client.
 */
using System.Net.Http;
using System.Text.Json;
using WerWirdMillionaer.Domain.Abstractions;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure
{
    /// <summary>Spielvarianten (Geldleiter, Joker, Design) vom Server.</summary>
    public sealed class ApiGameVariantRepository : IGameVariantRepository, IDisposable
    {
        /// <summary>
        /// Shared by every call, so JSON property names may differ from the model properties in
        /// letter case only.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Owned per instance and released in Dispose; each request gives up after 15 seconds.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public Task<ActiveVariantResponse> GetActiveAsync()
            => GetAsync<ActiveVariantResponse>("active-variant.php");

        public Task<VariantListResponse> ListAllAsync()
            => GetAsync<VariantListResponse>("variants.php");

        /// <summary>
        /// The integer is appended as is, e.g. 7 gives "active-variant.php?variant_id=7", and goes
        /// to the same route as GetActiveAsync.
        /// </summary>
        public Task<ActiveVariantResponse> FetchByIdAsync(int variantId)
            => GetAsync<ActiveVariantResponse>("active-variant.php?variant_id=" + variantId);

        public Task<CustomizationPollResponse> PollCustomizationAsync(int variantId)
            => GetAsync<CustomizationPollResponse>("variant_customization.php?variant_id=" + variantId);

        private async Task<T> GetAsync<T>(string path)
        {
            var json = await LicensedHttp.GetStringAsync(_http, ApiEndpoints.Combine(path)).ConfigureAwait(false);
            // Malformed JSON throws JsonException from here; a literal null body is turned into
            // the InvalidOperationException instead.
            return JsonSerializer.Deserialize<T>(json, JsonOptions)
                   ?? throw new InvalidOperationException("Leere Antwort von " + path);
        }

        public void Dispose() => _http.Dispose();
    }
}
