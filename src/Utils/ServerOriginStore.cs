namespace WerWirdMillionaer.Utils;

/// <summary>
/// Server origin held in memory only; it is not persisted.
/// </summary>
internal static class ServerOriginStore
{
    private static string? _apiBaseUrl;
    private static string? _siteBaseUrl;

    public static string? LoadApiBaseUrl() => _apiBaseUrl;

    public static string? LoadSiteBaseUrl() => _siteBaseUrl;

    public static void Save(string apiBaseUrl, string siteBaseUrl)
    {
        _apiBaseUrl = apiBaseUrl;
        _siteBaseUrl = siteBaseUrl;
    }

    public static void Clear()
    {
        _apiBaseUrl = null;
        _siteBaseUrl = null;
    }
}
