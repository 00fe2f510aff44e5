/*
 * Fetches the active soundset id, the soundset catalogue and a soundset manifest from the game API
 * as JSON, using its own HTTP client with a 30-second timeout. Manifest URLs are treated as
 * root-relative and resolved against the host of the API base URL.
 */
using System.Net.Http;
using System.Text.Json;

using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Soundsets;

public sealed class SoundsetCatalogClient
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    private readonly string _apiBase = ApiEndpoints.BaseUrl;
    /// <summary>
    /// Web defaults match JSON property names case-insensitively and use camelCase.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public async Task<string?> GetActiveSoundsetIdAsync(CancellationToken cancellationToken = default)
    {
        var url = $"{_apiBase}/soundset_active.php";
        var body = await WerWirdMillionaer.Licensing.LicensedHttp.GetStringAsync(Http, url, cancellationToken).ConfigureAwait(false);
        var active = JsonSerializer.Deserialize<SoundsetActiveResponse>(body, _json);
        // Returns null unless the response says ok and names a non-blank soundset, and the
        // returned id is trimmed.
        return active is { Ok: true } && !string.IsNullOrWhiteSpace(active.ActiveSoundset)
            ? active.ActiveSoundset.Trim()
            : null;
    }

    public async Task<SoundsetCatalogResponse> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        var url = $"{_apiBase}/soundsets.php";
        var body = await WerWirdMillionaer.Licensing.LicensedHttp.GetStringAsync(Http, url, cancellationToken).ConfigureAwait(false);
        // A literal null JSON body becomes a catalogue response with Ok set to false instead of
        // null.
        return JsonSerializer.Deserialize<SoundsetCatalogResponse>(body, _json) ?? new SoundsetCatalogResponse { Ok = false };
    }

    public async Task<SoundsetManifest?> GetManifestAsync(string manifestUrlRelative, CancellationToken cancellationToken = default)
    {
        var absolute = ToAbsoluteUrl(manifestUrlRelative);
        var body = await WerWirdMillionaer.Licensing.LicensedHttp.GetStringAsync(Http, absolute, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<SoundsetManifest>(body, _json);
    }

    public string ToAbsoluteUrl(string relative)
    {
        var baseUri = new Uri(_apiBase);
        var root = baseUri.GetLeftPart(UriPartial.Authority);
        return root + relative;
    }
}
