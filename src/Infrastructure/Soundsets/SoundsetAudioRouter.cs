/*
 * Turns a root-relative path, such as a protected file endpoint URL, into an absolute URL by
 * keeping only the scheme, host and port of the API base URL.
 */
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Soundsets;

/// <summary>
/// Resolves protected soundset file URLs against the API host.
/// </summary>
public sealed class SoundsetAudioRouter
{
    private readonly string _apiBase = ApiEndpoints.BaseUrl;

    public string ToAbsoluteUrl(string relative)
    {
        var baseUri = new Uri(_apiBase);
        var root = baseUri.GetLeftPart(UriPartial.Authority);
        return root + relative;
    }
}
