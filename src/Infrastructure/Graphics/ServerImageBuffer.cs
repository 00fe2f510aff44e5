using System;
using System.Collections.Concurrent;

namespace WerWirdMillionaer.Infrastructure.Graphics
{
    /// <summary>
    /// In-memory store of image bytes downloaded from the server, keyed by their URL
    /// (see ImageUrlCache). Nothing is written to disk.
    /// </summary>
    public static class ServerImageBuffer
    {
        private sealed record Entry(byte[] Bytes, string Extension, string Kind);

        private static readonly ConcurrentDictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Key of a URL: its path and query without host or fragment.</summary>
        public static string BuildUrlKey(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            var u = url.Trim().Split('#')[0];
            if (Uri.TryCreate(u, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return uri.PathAndQuery;

            return u;
        }

        public static void Store(string key, byte[] bytes, string extension, string kind)
        {
            if (string.IsNullOrWhiteSpace(key) || bytes == null)
                return;

            Entries[key] = new Entry(bytes, extension, kind);
        }
    }
}
