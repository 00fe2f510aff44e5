/*
 * Keeps the host, contestant and audience windows in step for the gameplay countdown and the
 * high-speed time block overlay, and loads images from URLs. Each window is updated in its own try
 * block, so a missing or failing window does not stop the others from being updated. Image loading
 * first rewrites a URL into an absolute API address with ResolveUrl, then downloads it once per
 * concurrent request burst, stores the bytes in the server image buffer and turns them into an
 * ImageSource.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.UI;

namespace WerWirdMillionaer.Utils
{
    internal static class GameplayCountdownScreenSync
    {
        /// <summary>
        /// Every exception is swallowed, so callers get no signal if a window could not show the
        /// countdown.
        /// </summary>
        public static void Show(int secondsRemaining)
        {
            try
            {
                var host = AppWindows.Host;
                if (host != null)
                    GameplayCountdownRouter.Show(host, secondsRemaining);
            }
            catch { }

            try
            {
                var contestant = AppWindows.Contestant;
                if (contestant != null)
                    GameplayCountdownRouter.Show(contestant, secondsRemaining);
            }
            catch { }

            try
            {
                var audience = AppWindows.Audience;
                if (audience != null)
                    GameplayCountdownRouter.Show(audience, secondsRemaining);
            }
            catch { }
        }

        public static void Hide()
        {
            try
            {
                var host = AppWindows.Host;
                if (host != null)
                    GameplayCountdownRouter.Hide(host);
            }
            catch { }

            try
            {
                var contestant = AppWindows.Contestant;
                if (contestant != null)
                    GameplayCountdownRouter.Hide(contestant);
            }
            catch { }

            try
            {
                var audience = AppWindows.Audience;
                if (audience != null)
                    GameplayCountdownRouter.Hide(audience);
            }
            catch { }
        }
    }
    public static class GamePresenterAccessor
    {
        /// <summary>
        /// Stays null until Set is called; Get and TryGet both return this same field.
        /// </summary>
        private static WerWirdMillionaer.Presentation.StableGamePresenter? _presenter;

        public static void Set(WerWirdMillionaer.Presentation.StableGamePresenter presenter)
        {
            _presenter = presenter;
        }

        public static WerWirdMillionaer.Presentation.StableGamePresenter? Get()
        {
            return _presenter;
        }

        public static WerWirdMillionaer.Presentation.StableGamePresenter? TryGet()
        {
            return _presenter;
        }
    }

    internal static class HighSpeedTimeBlockScreenSync
    {
        /// <summary>
        /// The overlay state goes to all three windows first, and only when the block becomes
        /// visible is the money ladder switched on as well. The audience window uses its own ladder
        /// method.
        /// </summary>
        public static void Apply(bool visible, int levelFrom, int levelTo, string label)
        {
            try
            {
                AppWindows.Host?.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);
            }
            catch
            {
            }

            try
            {
                AppWindows.Audience?.ApplyHighSpeedTimeBlockOverlay(visible, levelFrom, levelTo, label);
            }
            catch
            {
            }

            // Sobald der grüne Fullscreen-Block erscheint, muss die
            // Geldleiter auf jeder anwesenden Spielansicht wieder sichtbar sein.
            if (!visible)
                return;

            try
            {
                AppWindows.Host?.SetMoneyLadderVisible(true);
            }
            catch
            {
            }

            try
            {
                AppWindows.Contestant?.SetMoneyLadderVisible(true);
            }
            catch
            {
            }

            try
            {
                AppWindows.Audience?.SetAudienceMoneyLadderVisible(true);
            }
            catch
            {
            }
        }
    }
    internal static class HostIntroTrace
    {
        /// <summary>
        /// Logging errors are swallowed so that tracing can never break the intro sequence.
        /// </summary>
        public static void Step(string message)
        {
            try { Log.AudioInfo("HostIntro {0}", message); } catch { }
        }

        public static void Fail(string stage, Exception ex)
        {
            try { Log.AudioError("HostIntro " + stage + " failed", ex); } catch { }
        }
    }

    public static class ImageUrlCache
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Holds a task only while its download runs, keyed case-insensitively by resolved URL.
        /// Concurrent callers for the same URL share one task. Once it finishes, the entry is
        /// removed, so a later call downloads again.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<ImageSource?>> InFlightDownloads =
            new(StringComparer.OrdinalIgnoreCase);

        public static Task<ImageSource?> PreloadAsync(string url, CancellationToken ct = default)
        {
            url = ResolveUrl(url);
            // The shared download runs with CancellationToken.None so one caller's cancellation
            // cannot abort it for others; WaitAsync(ct) lets just this caller stop waiting.
            return InFlightDownloads.GetOrAdd(url, _ => DownloadCoreAsync(url, CancellationToken.None)).WaitAsync(ct);
        }

        public static async Task<BitmapImage?> PreloadBitmapAsync(string url, CancellationToken ct = default)
        {
            // Yields null when the download produced nothing or a source that is not a
            // BitmapImage.
            return await PreloadAsync(url, ct).ConfigureAwait(false) as BitmapImage;
        }

        private static async Task<ImageSource?> DownloadCoreAsync(string url, CancellationToken ct)
        {
            try
            {
                byte[] bytes = await LicensedHttp.GetBytesAsync(Http, url, ct).ConfigureAwait(false);
                // An empty response gives null and is not stored in the buffer.
                if (bytes.Length == 0)
                    return null;

                var key = Infrastructure.Graphics.ServerImageBuffer.BuildUrlKey(url);
                // The extension comes from the part before any '?' or '#', so "a.png?v=2" gives
                // ".png".
                var ext0 = Path.GetExtension(url.Split(new[] { '?', '#' })[0]);
                // A URL without an extension is stored as ".bin", while the image loader still
                // receives the empty extension.
                Infrastructure.Graphics.ServerImageBuffer.Store(key, bytes, string.IsNullOrWhiteSpace(ext0) ? ".bin" : ext0, "image");
                return Infrastructure.Graphicsets.GraphicResourceLoader.CreateImageSource(bytes, ext0, "image");
            }
            finally
            {
                // Runs on success, on a null result and on an exception, so a failed URL can be
                // retried.
                InFlightDownloads.TryRemove(url, out _);
            }
        }

        public static string ResolveUrl(string url)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(url))
                return url;

            if (url.Contains("/wwm/cache/", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("/wwm/api/cache_file.php", StringComparison.OrdinalIgnoreCase))
            {
                // Absolute cache URLs are already usable and pass through as they are.
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return url;
                // A relative cache path is given exactly one leading slash, so "wwm/cache/x.png"
                // becomes "/wwm/cache/x.png".
                var cachePath = WerWirdMillionaer.Infrastructure.Soundsets.CacheAssetUrls.ToProtectedApiPath(url.StartsWith('/') ? url : "/" + url.TrimStart('/'));
                return BuildAbsoluteFromApiPath(cachePath);
            }

            if (url.Contains("/wwm/assets/media/", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("/wwm/api/media_file.php", StringComparison.OrdinalIgnoreCase))
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var uri = new Uri(url);
                    // Only the unescaped path of an absolute media URL is mapped, so its query
                    // string is dropped.
                    return BuildAbsoluteFromApiPath(WerWirdMillionaer.Infrastructure.Soundsets.MediaAssetUrls.ToProtectedApiPath(Uri.UnescapeDataString(uri.AbsolutePath)));
                }

                return BuildAbsoluteFromApiPath(WerWirdMillionaer.Infrastructure.Soundsets.MediaAssetUrls.ToProtectedApiPath(url));
            }

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(url);
                // Other absolute URLs are reduced to their unescaped path plus query before
                // mapping.
                url = Uri.UnescapeDataString(uri.AbsolutePath) + uri.Query;
            }

            var resolved = WerWirdMillionaer.Infrastructure.Graphicsets.GraphicsetAssetUrls.ToProtectedApiPath(url);

            // The graphicset mapping is tried first. Its result is used only if it points at
            // graphicset_file.php; otherwise the soundset mapping is applied to the unmapped URL.
            if (resolved.Contains("/wwm/api/graphicset_file.php", StringComparison.OrdinalIgnoreCase))
                return BuildAbsoluteFromApiPath(resolved);

            resolved = WerWirdMillionaer.Infrastructure.Soundsets.SoundsetAssetUrls.ToProtectedApiPath(url);
            return BuildAbsoluteFromApiPath(resolved);
        }

        private static string BuildAbsoluteFromApiPath(string apiRelativePath)
        {
            // A missing base URL becomes an empty string.
            var baseUrl = ApiEndpoints.BaseUrl?.TrimEnd('/') ?? string.Empty;

            if (string.IsNullOrWhiteSpace(baseUrl))
                return apiRelativePath;

            var baseUri = new Uri(baseUrl);
            // Only the scheme, host and port of the base are kept, so any path in the configured
            // base URL is discarded before the API path is appended.
            return baseUri.GetLeftPart(UriPartial.Authority) + apiRelativePath;
        }
    }
}
