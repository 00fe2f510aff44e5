/*
 * Downloads server audio into ServerAudioBuffer and returns the buffer handle, so repeated
 * requests for a URL reuse the stored bytes while the buffer still holds them. PreloadAsync first
 * rewrites the URL to a protected API path on the current server. It answers from SessionUrlCache
 * when the handle is still buffered; otherwise concurrent callers share one in-flight download
 * task per URL. The download checks that the payload is audio, stores it under a key built from
 * the URL and records the handle. The in-flight entry is removed whether the download succeeds or
 * fails.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Infrastructure.Soundsets;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Utils
{
    /// <summary>
    /// Server-Audio wird als Byte-Satz im Speicher gehalten.
    /// </summary>
    public static class AudioUrlCache
    {
        /// <summary>
        /// One shared client with a 60-second timeout serves all downloads.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Maps each resolved URL to its buffer handle. Keys compare case-insensitively, so URLs
        /// that differ only in case share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> SessionUrlCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, Task<string>> InFlightDownloads = new(StringComparer.OrdinalIgnoreCase);

        public static Task<string> PreloadAsync(string url, CancellationToken ct = default)
        {
            url = ResolveUrl(url);
            if (SessionUrlCache.TryGetValue(url, out var cached) && ServerAudioBuffer.Contains(cached))
                return Task.FromResult(cached);
            // Concurrent callers for the same URL receive the same task. The token passed by the
            // caller that created the task governs cancellation for all of them.
            return InFlightDownloads.GetOrAdd(url,
                static (key, token) => DownloadToMemoryCoreAsync(key, token),
                ct);
        }

        private static async Task<string> DownloadToMemoryCoreAsync(string url, CancellationToken ct)
        {
            try
            {
                // Checked again inside the task, because another download may have filled the
                // cache between the check in PreloadAsync and this task starting.
                if (SessionUrlCache.TryGetValue(url, out var existing) && ServerAudioBuffer.Contains(existing))
                    return existing;

                var bytes = await LicensedHttp.GetBytesAsync(Http, url, ct).ConfigureAwait(false);
                if (!SoundsetAudioValidation.IsValidAudioPayload(bytes))
                {
                    // The error message includes up to the first 120 bytes decoded as UTF-8, or
                    // "(empty)" for a zero-length payload.
                    var preview = bytes.Length == 0
                        ? "(empty)"
                        : System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 120)).Trim();
                    throw new InvalidOperationException(
                        "Downloaded payload is not audio. URL: " + url + ". Preview: " + preview);
                }

                // No fallback is passed, so a URL without a recognizable extension is stored as
                // ".bin".
                var extension = DetermineExtension(url, null);
                var key = ServerAudioBuffer.BuildUrlKey(url);
                var handle = ServerAudioBuffer.Store(key, bytes, extension);
                SessionUrlCache[url] = handle;
                return handle;
            }
            finally
            {
                // Runs on success, failure and cancellation, so a later call starts a fresh
                // download instead of receiving a faulted task.
                InFlightDownloads.TryRemove(url, out _);
            }
        }

        private static string ResolveUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            // Three URL families map to protected API paths: cache files, media files, and
            // everything else as soundset assets. Absolute URLs are reduced to their unescaped
            // path first, and every result is rebased onto the current API host.
            if (url.Contains("/wwm/cache/", StringComparison.OrdinalIgnoreCase)
                || url.Contains("/wwm/api/cache_file.php", StringComparison.OrdinalIgnoreCase))
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var uri = new Uri(url);
                    return BuildAbsoluteFromApiPath(
                        CacheAssetUrls.ToProtectedApiPath(Uri.UnescapeDataString(uri.AbsolutePath)));
                }

                // A relative cache path gets exactly one leading slash.
                var normalized = url.StartsWith("/", StringComparison.Ordinal) ? url : "/" + url.TrimStart('/');
                return BuildAbsoluteFromApiPath(CacheAssetUrls.ToProtectedApiPath(normalized));
            }

            if (url.Contains("/wwm/assets/media/", StringComparison.OrdinalIgnoreCase)
                || url.Contains("/wwm/api/media_file.php", StringComparison.OrdinalIgnoreCase))
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var uri = new Uri(url);
                    return BuildAbsoluteFromApiPath(
                        MediaAssetUrls.ToProtectedApiPath(Uri.UnescapeDataString(uri.AbsolutePath)));
                }

                return BuildAbsoluteFromApiPath(MediaAssetUrls.ToProtectedApiPath(url));
            }

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(url);
                // For soundset URLs the query string is kept, unlike in the cache and media
                // branches.
                url = Uri.UnescapeDataString(uri.AbsolutePath) + uri.Query;
            }

            return BuildAbsoluteFromApiPath(SoundsetAssetUrls.ToProtectedApiPath(url));
        }

        private static string BuildAbsoluteFromApiPath(string apiRelativePath)
        {
            var baseUrl = ApiEndpoints.BaseUrl?.TrimEnd('/') ?? string.Empty;
            if (string.IsNullOrWhiteSpace(baseUrl))
                return apiRelativePath;

            var baseUri = new Uri(baseUrl);
            // GetLeftPart(Authority) keeps only scheme, host and port, so any path in the API base
            // is discarded and apiRelativePath starts at the site root.
            return baseUri.GetLeftPart(UriPartial.Authority) + apiRelativePath;
        }

        private static string DetermineExtension(string url, string? fallback)
        {
            try
            {
                var normalized = url.Trim().Replace('\\', '/');
                var q = normalized.IndexOf('?', StringComparison.Ordinal);
                // A "path=" query parameter wins over the URL path, e.g.
                // "cache_file.php?path=sets%2Fintro.mp3" yields ".mp3".
                if (q >= 0)
                {
                    var query = normalized.Substring(q + 1);
                    foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!pair.StartsWith("path=", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var val = pair.Substring("path=".Length);
                        var ext = Path.GetExtension(Uri.UnescapeDataString(val));
                        if (!string.IsNullOrWhiteSpace(ext))
                            return ext;
                    }
                }

                // Otherwise the extension of the URL path, without query or fragment, is used. Any
                // exception falls through to the fallback.
                var fileName = Path.GetExtension(normalized.Split(new[] { '?', '#' })[0]);
                if (!string.IsNullOrWhiteSpace(fileName))
                    return fileName;
            }
            catch { }
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback!;
            return ".bin";
        }

    }
}
