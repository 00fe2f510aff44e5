/*
 * Calls the soundset endpoints under ApiEndpoints.BaseUrl to get the active soundset id, the
 * catalog and individual manifests, all through LicensedHttp with a shared 30-second HttpClient
 * and JSON web defaults. ToAbsoluteUrl has the string-to-string shape that
 * SoundsetCacheService.EnsureCachedAsync takes for building download URLs.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Soundsets
{
    public sealed class SoundsetCatalogClient
    {
        private static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private readonly string _apiBase;
        private readonly JsonSerializerOptions _json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public SoundsetCatalogClient()
        {
            _apiBase = ApiEndpoints.BaseUrl;
        }

        public async Task<string?> GetActiveSoundsetIdAsync(CancellationToken cancellationToken = default)
        {
            string url = _apiBase + "/soundset_active.php";
            string response = await LicensedHttp.GetStringAsync(Http, url, cancellationToken).ConfigureAwait(false);
            SoundsetActiveResponse? active = JsonSerializer.Deserialize<SoundsetActiveResponse>(response, _json);

            // A response that is not ok, or has a blank id, yields null rather than an exception;
            // a valid id is returned trimmed.
            if (active?.Ok != true || string.IsNullOrWhiteSpace(active.ActiveSoundset))
            {
                return null;
            }

            return active.ActiveSoundset.Trim();
        }

        public async Task<SoundsetCatalogResponse> GetCatalogAsync(CancellationToken cancellationToken = default)
        {
            string url = _apiBase + "/soundsets.php";
            string s = await LicensedHttp.GetStringAsync(Http, url, cancellationToken).ConfigureAwait(false);

            // A JSON null body becomes a catalog with Ok = false, so callers can check Ok instead
            // of null.
            return JsonSerializer.Deserialize<SoundsetCatalogResponse>(s, _json)
                   ?? new SoundsetCatalogResponse { Ok = false };
        }

        public async Task<SoundsetManifest> GetManifestAsync(string manifestUrlRelative, CancellationToken cancellationToken = default)
        {
            string url = ToAbsoluteUrl(manifestUrlRelative);

            string s = await LicensedHttp.GetStringAsync(Http, url, cancellationToken).ConfigureAwait(false);

            return JsonSerializer.Deserialize<SoundsetManifest>(s, _json);
        }

        public string ToAbsoluteUrl(string relative)
        {
            // Keeps only the scheme, host and port of the base and appends the relative path
            // unchanged: a base path "/api" plus "/m.json" gives authority + "/m.json", so
            // relative paths need a leading slash.
            Uri apiUri = new Uri(_apiBase);
            return apiUri.GetLeftPart(UriPartial.Authority) + relative;
        }
    }
}
