using System;

namespace WerWirdMillionaer.Infrastructure.Soundsets;

/// <summary>
/// Provides protected API URLs for shared media (stream/download)
/// under web/wwm/assets/media. Ensures no raw file path access.
/// </summary>
public static class MediaAssetUrls
{
    public const string MediaPrefix = "/wwm/assets/media/";
    public const string FileApiPath = "/wwm/api/media_file.php";

    /// <summary>
    /// Converts a relative asset URL or path into a protected API route.
    /// Example:
    ///     "/wwm/assets/media/segments/Pause.mp3"
    /// becomes:
    ///     "/wwm/api/media_file.php?path=segments/Pause.mp3"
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
            // Keep only the path; the query string is not part of the file name
            var uri = new Uri(u);
            u = Uri.UnescapeDataString(uri.AbsolutePath);
        }

        // Normalize relative URLs beginning with /wwm/assets/media/
        if (u.Contains(MediaPrefix, StringComparison.OrdinalIgnoreCase))
        {
            int idx = u.IndexOf(MediaPrefix, StringComparison.OrdinalIgnoreCase);
            path = u[(idx + MediaPrefix.Length)..];
        }
        else if (u.StartsWith('/'))
        {
            // e.g. /enc/... or /segments/...
            path = u.TrimStart('/');
        }
        else
        {
            path = u;
        }

        path = path.TrimStart('/');

        return FileApiPath + "?path=" + Uri.EscapeDataString(path);
    }
}
