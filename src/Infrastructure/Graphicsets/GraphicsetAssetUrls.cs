namespace WerWirdMillionaer.Infrastructure.Graphicsets;

/// <summary>
/// Resolves graphicset asset URLs to the protected <c>graphicset_file.php</c> endpoint,
/// the same way SoundsetAssetUrls does for soundsets.
/// </summary>
public static class GraphicsetAssetUrls
{
    public const string AssetsPrefix = "/wwm/assets/graphicsets/";
    public const string FileApiPath = "/wwm/api/graphicset_file.php";

    /// <summary>
    /// Paths under the graphicset assets folder become the protected file endpoint; an already
    /// protected path is kept, anything else is returned unchanged.
    /// </summary>
    public static string ToProtectedApiPath(string urlOrPath)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath))
            return urlOrPath;

        var u = urlOrPath.Trim().Replace('\\', '/');
        if (u.Contains(FileApiPath, StringComparison.OrdinalIgnoreCase))
            return u.StartsWith('/') ? u : "/" + u;

        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(u);
            u = Uri.UnescapeDataString(uri.AbsolutePath) + uri.Query;
        }

        var i = u.IndexOf(AssetsPrefix, StringComparison.OrdinalIgnoreCase);
        if (i < 0)
            return u;

        var relative = u[(i + AssetsPrefix.Length)..].TrimStart('/');
        return FileApiPath + "?path=" + Uri.EscapeDataString(relative);
    }
}
