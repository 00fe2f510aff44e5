/*
 * Keeps audio bytes fetched from the API in a process-wide, thread-safe in-memory map and hands
 * out references that start with the server-audio prefix. A caller builds a logical key with
 * BuildKey or BuildUrlKey and passes it with the bytes to Store. The returned reference is later
 * resolved through TryGet or Contains. Entries stay until Clear empties the whole map.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    /// <summary>
    /// Haelt von der API geladene Audio-Bytes im RAM und liefert dafuer eine
    /// <c>server-audio://</c>-Referenz.
    /// </summary>
    public static class ServerAudioBuffer
    {
        public const string Prefix = "server-audio://";

        /// <summary>
        /// Keys are the full references, compared case-insensitively, so references that differ
        /// only in letter case reach the same entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> Buffers =
            new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static bool IsServerRef(string? path)
            => !string.IsNullOrWhiteSpace(path) && path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>Logischer Schluessel aus Soundset, Version und Manifest-Key.</summary>
        public static string BuildKey(string soundsetId, int version, string manifestKey)
            => $"{soundsetId}/{version}/{manifestKey}";

        /// <summary>Opaker Schluessel fuer URLs (SHA-256 der URL).</summary>
        public static string BuildUrlKey(string url)
        {
            var normalized = url.Trim();
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            // Surrounding whitespace is trimmed before hashing. ToHexString turns the 32-byte
            // digest into 64 uppercase hex digits, so the key length is fixed whatever the URL
            // length.
            return "url/" + Convert.ToHexString(hash);
        }

        /// <summary>Legt Audio-Bytes unter logischem <paramref name="logicalKey"/> ab und liefert die Client-Referenz.</summary>
        public static string Store(string logicalKey, byte[] bytes, string extension)
        {
            if (bytes == null || bytes.Length == 0)
            {
                throw new ArgumentException("Audio payload is empty.", nameof(bytes));
            }

            var ext = NormalizeExtension(extension);
            var id = Prefix + logicalKey.Trim('/');
            Buffers[id] = new Entry(bytes, ext);
            return id;
        }

        public static bool TryGet(string? serverRef, out byte[] bytes, out string extension)
        {
            bytes = Array.Empty<byte>();
            extension = ".bin";
            // Non-reference strings and misses return false with an empty array and ".bin".
            if (!IsServerRef(serverRef) || !Buffers.TryGetValue(serverRef!, out var entry))
            {
                return false;
            }

            bytes = entry.Bytes;
            extension = entry.Extension;
            return true;
        }

        public static bool Contains(string? serverRef)
            => IsServerRef(serverRef) && Buffers.ContainsKey(serverRef!);

        public static void Clear() => Buffers.Clear();

        private static string NormalizeExtension(string? extension)
        {
            var e = (extension ?? string.Empty).Trim();
            if (e == string.Empty)
            {
                return ".bin";
            }

            if (!e.StartsWith('.'))
            {
                e = "." + e;
            }

            // E.g. "MP3" becomes ".mp3", and a blank extension becomes ".bin".
            return e.ToLowerInvariant();
        }

        private sealed record Entry(byte[] Bytes, string Extension);
    }
}
