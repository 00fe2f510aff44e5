/*
 * Graphics pack counterpart of SoundsetManager: picks the graphicset for a pack id (or the design
 * preset), loads its manifest and downloads all files into memory in the background. The catalogue
 * endpoint and JSON shape are assumed to mirror the soundset API (graphicsets.php with id and
 * manifestUrl per entry); no other source names them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Graphicsets
{
    public sealed class GraphicsetManifest
    {
        public string Id { get; set; }
        public int Version { get; set; }
        public List<GraphicsetFile> Files { get; set; } = new List<GraphicsetFile>();
    }

    public sealed class GraphicsetFile
    {
        public string Key { get; set; }
        public string Url { get; set; }
    }

    public sealed class GraphicsetCatalogResponse
    {
        public bool Ok { get; set; }
        public List<GraphicsetCatalogItem> Graphicsets { get; set; } = new List<GraphicsetCatalogItem>();
    }

    public sealed class GraphicsetCatalogItem
    {
        public string Id { get; set; }
        public string ManifestUrl { get; set; }
    }

    public sealed class GraphicsetManager
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
        private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Shared load for the selection in _initKey; callers asking for the same key await this
        /// one task instead of starting another.
        /// </summary>
        private Task? _initTask;
        /// <summary>
        /// Background download of the current manifest's files, started by InitializeCoreAsync and
        /// not awaited there.
        /// </summary>
        private Task? _fullCacheTask;
        private string? _initKey;
        /// <summary>
        /// Downloaded bytes by manifest file key, compared case-insensitively; cleared whenever a
        /// new manifest is applied.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);

        public string SelectedGraphicsetId { get; private set; } = "Germany";
        public GraphicsetManifest? CurrentManifest { get; private set; }

        public Task InitializeAsync(string? graphicsPackId, string? designPreset)
        {
            var key = SelectionKey(graphicsPackId, designPreset);
            // A faulted or canceled load, or one for a different key, is discarded so the next
            // lines start a fresh one; a successful or still-running load for the same key is
            // reused.
            if (_initTask != null && (_initTask.IsFaulted || _initTask.IsCanceled || !string.Equals(_initKey, key, StringComparison.OrdinalIgnoreCase)))
                _initTask = null;

            if (_initTask == null)
            {
                _initKey = key;
                _initTask = InitializeCoreAsync(key);
            }

            return _initTask;
        }

        public async Task WaitForFullCacheAsync(string? graphicsPackId, string? designPreset)
        {
            await InitializeAsync(graphicsPackId, designPreset).ConfigureAwait(false);

            // A download task that already faulted or was canceled is dropped, so the wait returns
            // without rethrowing; one still running is awaited and its failure surfaces here.
            if (_fullCacheTask != null && (_fullCacheTask.IsFaulted || _fullCacheTask.IsCanceled))
                _fullCacheTask = null;

            if (_fullCacheTask != null)
                await _fullCacheTask.ConfigureAwait(false);
        }

        public async Task<bool> TrySwitchGraphicsetAsync(string? graphicsPackId, string? designPreset)
        {
            var key = SelectionKey(graphicsPackId, designPreset);
            // Compared against the set actually loaded, which can be "Germany" after a fallback
            // even though another id was requested.
            if (string.IsNullOrWhiteSpace(key) || string.Equals(key, SelectedGraphicsetId, StringComparison.OrdinalIgnoreCase))
                return false;

            // Both tasks are cleared so InitializeAsync starts a new load even when _initKey
            // already matches; returns true only after that load finishes, and load failures
            // propagate.
            _initTask = null;
            _fullCacheTask = null;
            await InitializeAsync(graphicsPackId, designPreset).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Pack id wins over design preset and both are trimmed; when both are blank the key is
        /// "Germany", e.g. (null, " Classic ") gives "Classic".
        /// </summary>
        private static string SelectionKey(string? graphicsPackId, string? designPreset)
            => !string.IsNullOrWhiteSpace(graphicsPackId) ? graphicsPackId.Trim()
                : !string.IsNullOrWhiteSpace(designPreset) ? designPreset.Trim()
                : "Germany";

        private async Task InitializeCoreAsync(string selectionId)
        {
            var apiBase = ApiEndpoints.BaseUrl;
            var body = await WerWirdMillionaer.Licensing.LicensedHttp.GetStringAsync(Http, $"{apiBase}/graphicsets.php", CancellationToken.None).ConfigureAwait(false);
            var catalog = JsonSerializer.Deserialize<GraphicsetCatalogResponse>(body, _json) ?? new GraphicsetCatalogResponse { Ok = false };
            if (!catalog.Ok || catalog.Graphicsets.Count == 0)
                throw new InvalidOperationException("No graphicsets available on server.");

            // An id missing from the catalogue falls back to the "Germany" entry; only when that
            // is missing too does the load fail.
            var item = catalog.Graphicsets.FirstOrDefault(g => string.Equals(g.Id, selectionId, StringComparison.OrdinalIgnoreCase))
                       ?? catalog.Graphicsets.FirstOrDefault(g => string.Equals(g.Id, "Germany", StringComparison.OrdinalIgnoreCase))
                       ?? throw new InvalidOperationException($"Graphicset '{selectionId}' is not available on the server.");

            var root = new Uri(apiBase).GetLeftPart(UriPartial.Authority);
            var manifestBody = await WerWirdMillionaer.Licensing.LicensedHttp.GetStringAsync(Http, root + item.ManifestUrl, CancellationToken.None).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<GraphicsetManifest>(manifestBody, _json)
                           ?? throw new InvalidOperationException($"Manifest could not be loaded for graphicset '{item.Id}'.");

            SelectedGraphicsetId = item.Id;
            // CurrentManifest is set before downloads start because each download loop compares
            // against it; a later load replacing it makes an older loop stop without writing into
            // the cleared _files.
            CurrentManifest = manifest;
            _files.Clear();
            _fullCacheTask = DownloadAllAsync(manifest, root);
        }

        private async Task DownloadAllAsync(GraphicsetManifest manifest, string root)
        {
            foreach (var file in manifest.Files)
            {
                // Entries without a URL or key are skipped rather than failing the whole download.
                if (string.IsNullOrWhiteSpace(file?.Url) || string.IsNullOrWhiteSpace(file.Key))
                    continue;

                var url = root + GraphicsetAssetUrls.ToProtectedApiPath(file.Url);
                var bytes = await WerWirdMillionaer.Licensing.LicensedHttp.GetBytesAsync(Http, url, CancellationToken.None).ConfigureAwait(false);
                // Set after the await because another load may have swapped the manifest while
                // this file was downloading.
                if (!ReferenceEquals(CurrentManifest, manifest))
                    return;
                _files[file.Key] = bytes;
            }
        }
    }
}
