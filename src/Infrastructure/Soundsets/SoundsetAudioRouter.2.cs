/*
 * Builds absolute URLs by putting the scheme, host and port of ApiEndpoints.BaseUrl, read once in
 * the constructor, in front of a relative path.
 */
using System;

namespace WerWirdMillionaer.Infrastructure.Soundsets
{
    public sealed class SoundsetAudioRouter
    {
        private readonly string _apiBase;

        public SoundsetAudioRouter()
        {
            _apiBase = WerWirdMillionaer.Utils.ApiEndpoints.BaseUrl;
        }

        public string ToAbsoluteUrl(string relative)
        {
            var uri = new Uri(_apiBase);
            return uri.GetLeftPart(UriPartial.Authority) + relative;
        }
    }
}
