/*
 * Normalizes sound file references from manifests and catalogues into query URLs on the protected
 * file endpoint, and derives a local file extension from such a reference. The protected URL built
 * by the first method carries the relative asset path in its path parameter, and the second method
 * reads that parameter back to find the extension.
 */
namespace WerWirdMillionaer.Infrastructure.Soundsets;

/// <summary>
/// Resolves manifest audio URLs to the protected <c>soundset_file.php</c> endpoint.
/// </summary>
public static class SoundsetAssetUrls
{
    public const string AssetsPrefix = "/wwm/assets/soundsets/";
    public const string FileApiPath = "/wwm/api/soundset_file.php";

    /// <summary>
    /// Convert manifest/catalog paths or legacy asset URLs to the protected file endpoint.
    /// </summary>
    public static string ToProtectedApiPath(string urlOrPath)
    {
        // Null, empty or whitespace input is returned unchanged rather than turned into an
        // endpoint URL.
        if (string.IsNullOrWhiteSpace(urlOrPath))
            return urlOrPath;

        var u = urlOrPath.Trim().Replace('\\', '/');

        // Already protected API path (with optional query).
        if (u.Contains(FileApiPath, StringComparison.OrdinalIgnoreCase))
        {
            if (!u.StartsWith('/'))
                return "/" + u;
            return u;
        }

        // Parse query/path from legacy URLs.
        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Only the path and query are kept, so the host of a legacy absolute URL is dropped. A
            // malformed absolute URL throws UriFormatException here.
            var uri = new Uri(u);
            u = Uri.UnescapeDataString(uri.AbsolutePath) + uri.Query;
        }

        string relative;
        if (u.Contains(AssetsPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var i = u.IndexOf(AssetsPrefix, StringComparison.OrdinalIgnoreCase);
            relative = u[(i + AssetsPrefix.Length)..];
        }
        else if (u.StartsWith('/'))
        {
            relative = u.TrimStart('/');
        }
        else
        {
            relative = u;
        }

        relative = relative.TrimStart('/');
        return FileApiPath + "?path=" + Uri.EscapeDataString(relative);
    }

    /// <summary>Local cache file extension from manifest URL or API query path.</summary>
    public static string GetLocalFileExtension(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return ".bin";

        try
        {
            var u = url.Trim().Replace('\\', '/');
            var q = u.IndexOf('?', StringComparison.Ordinal);
            // The extension of the decoded path parameter wins, so ?path=Germany%2Fa.ogg yields
            // .ogg instead of the endpoint's own extension. The first path parameter that has an
            // extension is used.
            if (q >= 0)
            {
                foreach (var part in u[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part.StartsWith("path=", StringComparison.OrdinalIgnoreCase))
                    {
                        var p = Uri.UnescapeDataString(part["path=".Length..]);
                        var e = Path.GetExtension(p);
                        if (!string.IsNullOrWhiteSpace(e))
                            return e;
                    }
                }
            }

            var ext = Path.GetExtension(u.Split('?', '#')[0]);
            return string.IsNullOrWhiteSpace(ext) ? ".bin" : ext;
        }
        catch
        {
            return ".bin";
        }
    }
}
