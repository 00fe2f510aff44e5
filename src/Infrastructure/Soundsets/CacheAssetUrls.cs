using System;

namespace WerWirdMillionaer.Infrastructure.Soundsets;

/// <summary>
/// Cached server media under <c>web/wwm/cache/&lt;relpath&gt;</c>.
/// Prefer <see cref="ToProtectedApiPath"/> for download URLs so files are not fetched as raw static files.
/// </summary>
public static class CacheAssetUrls
{
    public const string CachePrefix = "/wwm/cache/";
    public const string FileApiPath = "/wwm/api/cache_file.php";

    /// <summary>
    /// Returns an API URL: <c>/wwm/api/cache_file.php?path=&lt;relpath&gt;</c>.
    /// Pass raw <c>/wwm/cache/...</c> or a full web URL; non-cache paths are returned unchanged.
    /// </summary>
    public static string ToProtectedApiPath(string urlOrPath)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath)) return urlOrPath;
        var u = urlOrPath.Trim().Replace('\\', '/');
        if (u.Contains(FileApiPath, StringComparison.OrdinalIgnoreCase))
            return u.StartsWith('/') ? u : "/" + u;
        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(u);
            u = uri.AbsolutePath;
        }

        if (!u.StartsWith(CachePrefix, StringComparison.OrdinalIgnoreCase))
            return u;

        var rel = u[CachePrefix.Length..].TrimStart('/');
        return FileApiPath + "?path=" + Uri.EscapeDataString(rel);
    }
}
