using System;
using System.IO;

namespace WerWirdMillionaer.Infrastructure.Soundsets;

/// <summary>
/// Protected API routes for soundset files under web/wwm/assets/soundsets.
/// Use <see cref="GetLocalFileExtension"/> for on-disk names (preserves real codec: .mp3, .wav, .ogg / .oga).
/// </summary>
public static class SoundsetAssetUrls
{
    public const string AssetsPrefix = "/wwm/assets/soundsets/";
    public const string FileApiPath = "/wwm/api/soundset_file.php";

    /// <summary>
    /// Relative asset URL or path → "/wwm/api/soundset_file.php?path=..."
    /// </summary>
    public static string ToProtectedApiPath(string urlOrPath)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath))
            return urlOrPath;

        string u = urlOrPath.Trim().Replace('\\', '/');
        if (u.Contains(FileApiPath, StringComparison.OrdinalIgnoreCase))
            return u.StartsWith('/') ? u : "/" + u;

        string path;

        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(u);
            u = uri.AbsolutePath + uri.Query;
        }

        if (u.Contains(AssetsPrefix, StringComparison.OrdinalIgnoreCase))
        {
            int idx = u.IndexOf(AssetsPrefix, StringComparison.OrdinalIgnoreCase);
            path = u[(idx + AssetsPrefix.Length)..];
        }
        else if (u.StartsWith('/'))
        {
            path = u.TrimStart('/');
        }
        else
        {
            path = u;
        }

        path = path.TrimStart('/');

        return FileApiPath + "?path=" + Uri.EscapeDataString(path);
    }

    /// <summary>
    /// Extension for the local cache file name (<c>.mp3</c> / <c>.wav</c> / <c>.ogg</c>), read from the URL path (ignoring query).
    /// </summary>
    public static string GetLocalFileExtension(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return ".bin";

        try
        {
            // The protected URL is: /wwm/api/soundset_file.php?path=soundsets/.../file.mp3
            // So prefer the query "path=" component if present.
            var u = url.Trim().Replace('\\', '/');
            var q = u.IndexOf('?', StringComparison.Ordinal);
            if (q >= 0)
            {
                var query = u[(q + 1)..];
                // very small-token parse: path=...
                foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part.StartsWith("path=", StringComparison.OrdinalIgnoreCase))
                    {
                        var pathVal = part["path=".Length..];
                        pathVal = Uri.UnescapeDataString(pathVal);
                        var ext = Path.GetExtension(pathVal);
                        if (!string.IsNullOrWhiteSpace(ext))
                            return ext;
                    }
                }
            }

            var withoutQuery = u.Split('?', '#')[0];
            var fallback = Path.GetExtension(withoutQuery);
            return string.IsNullOrWhiteSpace(fallback) ? ".bin" : fallback;
        }
        catch
        {
            return ".bin";
        }
    }
}
