/*
 * Downloads the shell artwork that a server lists as asset-key-to-URL pairs and installs it as WPF
 * application resources. It also remembers each preset's URL set so the artwork can be reapplied
 * later. TryLoadAndApplyAsync resolves each URL and picks a resource key and a kind for it. It
 * then fetches the assets one after another and, only when every download succeeded, writes the
 * results into Application.Resources on the UI dispatcher. ReloadForPresetAsync replays a cached
 * URL set through the same path, falling back to the "Germany" entry, while LastFailureReason
 * keeps the text of the latest failure.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using WerWirdMillionaer.Infrastructure.Graphicsets;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

internal static class ShellAssetLoader
{
    /// <summary>
    /// Used both as the HttpClient-wide timeout and as the per-request cancellation delay, so a
    /// single asset download is cut off after 20 seconds either way.
    /// </summary>
    private const int AttemptTimeoutSeconds = 20;

    /// <summary>
    /// One shared client serves all downloads, and its handler bypasses any system proxy and
    /// connects directly.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(AttemptTimeoutSeconds),
    };

    /// <summary>
    /// Maps a trimmed preset key, compared case-insensitively, to a copy of the URLs last used for
    /// it; RememberShellAssetUrls writes it and ReloadForPresetAsync reads it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> CachedUrlsByPreset =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Letzter Fehlertext beim Laden der Shell-Assets.</summary>
    public static string? LastFailureReason { get; private set; }

    public static void RememberShellAssetUrls(string? presetKey, IReadOnlyDictionary<string, string> urls)
    {
        // Blank keys and empty URL sets are ignored, so an earlier cached entry for the preset
        // stays in place.
        if (string.IsNullOrWhiteSpace(presetKey) || urls.Count == 0)
            return;

        // Stores a fresh case-insensitive copy that replaces any previous set for the same preset,
        // so later changes to the caller's dictionary do not reach the cache.
        CachedUrlsByPreset[presetKey.Trim()] =
            new Dictionary<string, string>(urls, StringComparer.OrdinalIgnoreCase);
    }

    public static async Task<bool> TryLoadAndApplyAsync(
        string? presetKey,
        IReadOnlyDictionary<string, string> shellAssetUrls,
        CancellationToken cancellationToken = default)
    {
        // Cleared first so that a true result leaves it null, while every false path below sets
        // it.
        LastFailureReason = null;
        if (shellAssetUrls.Count == 0)
        {
            LastFailureReason = "Keine shell_assets vom Server.";
            return false;
        }

        // Caching happens before any download, so a set whose downloads fail is still remembered
        // and reused by ReloadForPresetAsync.
        RememberShellAssetUrls(presetKey, shellAssetUrls);

        var batches = new List<(string AssetKey, string ResKey, string Url, string Kind)>();
        foreach (var (assetKey, relativeUrl) in shellAssetUrls)
        {
            // Entries with blank URLs are dropped, and if all of them are blank the load fails
            // just below.
            if (string.IsNullOrWhiteSpace(relativeUrl))
                continue;
            var resKey = MapResourceKey(assetKey);
            var kind = InferKind(assetKey, relativeUrl);
            var url = ResolveShellAssetUrl(relativeUrl);
            batches.Add((assetKey, resKey, url, kind));
        }

        if (batches.Count == 0)
        {
            LastFailureReason = "shell_assets ohne gültige URLs.";
            return false;
        }

        var results = new List<(string ResKey, byte[] Data, string Kind, string Ext)>();
        // Downloads run one at a time and the first failure returns false at once; results are
        // only applied after this loop, so a failed load changes no resources.
        foreach (var batch in batches)
        {
            try
            {
                // Linked to the caller's token so that either outside cancellation or the 20
                // second limit aborts this one request; the catch below turns both into a failure
                // reason.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(AttemptTimeoutSeconds));

                using var response = await Http.GetAsync(batch.Url, attemptCts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    LastFailureReason = $"HTTP {(int)response.StatusCode} für {batch.ResKey}";
                    return false;
                }

                var data = await response.Content.ReadAsByteArrayAsync(attemptCts.Token).ConfigureAwait(false);
                if (data.Length == 0)
                {
                    LastFailureReason = "Leere Antwort für " + batch.ResKey;
                    return false;
                }

                var kind = batch.Kind;
                // An empty kind from InferKind is retried from the response's media type, so
                // "image/png" gives "png".
                if (string.IsNullOrWhiteSpace(kind))
                    kind = InferKindFromContentType(response.Content.Headers.ContentType?.MediaType);

                // The extension tells the image loader how to parse the bytes; for an unknown kind
                // it comes from the URL, so ".../logo.jpg" gives ".jpg", and a URL without one
                // gives an empty string.
                var ext = kind switch
                {
                    "xaml_drawing" => ".xaml",
                    "ico" => ".ico",
                    "png" => ".png",
                    _ => Path.GetExtension(batch.Url),
                };

                results.Add((batch.ResKey, data, kind, ext));
            }
            catch (Exception ex)
            {
                LastFailureReason = batch.ResKey + ": " + ex.Message;
                return false;
            }
        }

        var app = System.Windows.Application.Current;
        if (app is null)
        {
            LastFailureReason = "WPF-Anwendung nicht initialisiert.";
            return false;
        }

        // ConfigureAwait(false) above may leave execution off the UI thread, so resources are
        // written through the application's dispatcher.
        await app.Dispatcher.InvokeAsync(() =>
        {
            foreach (var (resKey, data, kind, ext) in results)
            {
                // An icon goes through AppIcon and is stored under "AppIcon" whatever its mapped
                // key, not as an image source.
                if (string.Equals(kind, "ico", StringComparison.OrdinalIgnoreCase))
                {
                    AppIcon.ApplyFromBytes(data);
                    app.Resources["AppIcon"] = AppIcon.Get();
                    continue;
                }

                // Bytes that do not yield an ImageSource are skipped without a failure reason, and
                // the method still returns true.
                if (GraphicResourceLoader.CreateImageSource(data, ext, kind) is not ImageSource img)
                    continue;

                app.Resources[resKey] = img;
            }
        }).Task.ConfigureAwait(true);

        return true;
    }

    public static Task<bool> ReloadForPresetAsync(string? presetKey, CancellationToken cancellationToken = default)
    {
        // Tries the requested preset first, then the "Germany" entry; after a fallback,
        // TryLoadAndApplyAsync caches Germany's URLs under the requested key, so an uncached
        // "Austria" then holds Germany's set.
        if (!CachedUrlsByPreset.TryGetValue(presetKey!.Trim(), out var urls)
            && !CachedUrlsByPreset.TryGetValue("Germany", out urls))
        {
            LastFailureReason = "Keine shell_assets für Preset im Cache.";
            return Task.FromResult(false);
        }

        return TryLoadAndApplyAsync(presetKey, urls, cancellationToken);
    }

    private static string ResolveShellAssetUrl(string relativeUrl)
    {
        var t = relativeUrl.Trim();
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return t;

        if (t.StartsWith("/wwm/api/", StringComparison.OrdinalIgnoreCase))
            return ApiEndpoints.SiteBaseUrl.TrimEnd('/') + t;

        if (t.StartsWith("/wwm/", StringComparison.OrdinalIgnoreCase))
            return ApiEndpoints.SiteBaseUrl.TrimEnd('/') + t;

        return ApiEndpoints.Combine(t.TrimStart('/'));
    }

    /// <summary>
    /// Matches case-sensitively against fixed application resource names; any unlisted key is used
    /// unchanged as the resource key.
    /// </summary>
    private static string MapResourceKey(string assetKey)
    {
        return assetKey switch
        {
            "app.icon" => "AppIcon",
            "shell.logo" => "ShellLogo",
            "shell.icon_single_player" => "IconSinglePlayer",
            "shell.icon_multi_player" => "IconMultiPlayer",
            "shell.icon_remote" => "IconRemote",
            "shell.icon_tv" => "IconTv2026",
            "shell.icon_highspeed" => "IconHighSpeed",
            _ => assetKey,
        };
    }

    /// <summary>
    /// Checks run in order and the first match wins: "app.icon" gives "ico", "shell.icon_tv" gives
    /// "xaml_drawing" even with a ".png" URL, "shell.logo" gives "png", and after that the URL
    /// ending decides; no match returns an empty string.
    /// </summary>
    private static string InferKind(string assetKey, string url)
    {
        if (assetKey.EndsWith(".icon", StringComparison.OrdinalIgnoreCase)
            || url.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            return "ico";

        if (assetKey.StartsWith("shell.icon_", StringComparison.OrdinalIgnoreCase))
            return "xaml_drawing";

        if (string.Equals(assetKey, "shell.logo", StringComparison.OrdinalIgnoreCase))
            return "png";

        if (url.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            return "xaml_drawing";

        if (url.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return "png";

        return string.Empty;
    }

    /// <summary>
    /// Matches the media type exactly and case-sensitively; a null, blank or unlisted type returns
    /// an empty string, which leaves the extension to the URL.
    /// </summary>
    private static string InferKindFromContentType(string? mediaType)
    {
        if (string.IsNullOrWhiteSpace(mediaType))
            return string.Empty;

        return mediaType switch
        {
            "application/xaml+xml" => "xaml_drawing",
            "image/png" => "png",
            "image/x-icon" or "image/vnd.microsoft.icon" => "ico",
            _ => string.Empty,
        };
    }
}
