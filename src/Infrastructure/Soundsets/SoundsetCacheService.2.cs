using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Soundsets
{
    /// <summary>
    /// Robust downloader + cache for soundsets.
    /// - Downloads with retries and timeouts
    /// - Skips zero-byte/invalid audio payloads
    ///
    /// We only download into memory and return a runtime audio map.
    /// </summary>
    public sealed class SoundsetCacheService
    {
        /// <summary>
        /// Shared by every download in the process; the 120-second timeout bounds each single
        /// request attempt, not a whole retry sequence.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        })
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

        /// <summary>
        /// A key listed here escalates any download, payload or hash failure into an exception that
        /// fails EnsureCachedAsync; for other keys the file is simply left out of the buffer.
        /// </summary>
        private static readonly HashSet<string> RequiredKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "music.intro",
                "sfx.host.pre_entrance",
                "sfx.host.entrance",
                "sfx.misc.click",
            };

        /// <summary>
        /// Keys that are downloaded when only the startup set is requested, so the
        /// intro / player start can proceed quickly.
        /// </summary>
        private static readonly HashSet<string> StartupPriorityKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "music.startup",
                "music.intro",
                "sfx.host.pre_entrance",
                "sfx.host.entrance",
                "sfx.intro.hotseat",
                "sfx.lightsdown",
                "music.questions.1_5",
                "sfx.misc.click",
                "sfx.studio.applause",
                "sfx.studio.applause_2"
            };

        /// <summary>Exposes the startup priority keys.</summary>
        public static IReadOnlyCollection<string> StartupPriorityKeyList => StartupPriorityKeys;

        /// <summary>
        /// Computes a runtime key->audio reference map without writing audio bytes to disk.
        /// The returned refs are server-audio:// references backed by ServerAudioBuffer.
        /// </summary>
        public Dictionary<string, string> ComputeKeyToAudioRef(SoundsetManifest manifest)
        {
            // Keys compare case-insensitively, so two files whose keys differ only in case share
            // one entry, and the later file's ref wins.
            Dictionary<string, string> keyToAudioRef = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (SoundsetFile f in manifest.Files)
            {
                // Files without a key or URL get no ref at all, and EnsureCachedAsync skips them
                // the same way.
                if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Url))
                {
                    continue;
                }

                // The buffer key includes manifest Id and Version, so two versions of one soundset
                // never share a ref.
                string bufferKey = ServerAudioBuffer.BuildKey(manifest.Id, manifest.Version, f.Key);
                keyToAudioRef[f.Key] = "server-audio://" + bufferKey;
            }

            return keyToAudioRef;
        }

        /// <summary>
        /// Downloads missing files into ServerAudioBuffer and returns a runtime key->audioRef map.
        ///
        /// Optional filters let the caller stage the download:
        ///   <paramref name="startupOnly"/> limits downloads to StartupPriorityKeys so
        ///   the player can become ready quickly; <paramref name="keysOnly"/> limits
        ///   downloads to the given keys.
        /// </summary>
        public async Task<(string soundsetRef, Dictionary<string, string> keyToAudioRef)> EnsureCachedAsync(
            SoundsetManifest manifest,
            Func<string, string> toAbsoluteUrl,
            bool requiredOnly = false,
            bool startupOnly = false,
            IReadOnlySet<string> keysOnly = null)
        {
            // The returned map lists every usable manifest key, including keys filtered out of
            // this download pass, so callers can receive refs whose audio is not buffered yet.
            Dictionary<string, string> map = ComputeKeyToAudioRef(manifest);

            // Created per call, so the limit of 12 concurrent downloads applies to this call only,
            // not across concurrent calls.
            SemaphoreSlim sem = new SemaphoreSlim(12, 12);
            List<Task> tasks = new List<Task>();

            foreach (SoundsetFile f in manifest.Files)
            {
                if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Url))
                {
                    continue;
                }

                // The filters combine, so a file must pass every one that is set; with startupOnly
                // and requiredOnly both true, only the four RequiredKeys remain, since all of them
                // are also startup keys.
                if (keysOnly != null && !keysOnly.Contains(f.Key))
                {
                    continue;
                }

                if (startupOnly && !StartupPriorityKeys.Contains(f.Key))
                {
                    continue;
                }

                if (requiredOnly && !RequiredKeys.Contains(f.Key))
                {
                    continue;
                }

                if (!map.TryGetValue(f.Key, out string audioRef))
                {
                    continue;
                }

                tasks.Add(EnsureInMemoryAsync(manifest, f, audioRef, toAbsoluteUrl, sem));
            }

            // Rethrows when a task for a required key failed; errors for other keys were already
            // caught and logged inside their tasks.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // The soundset ref is a virtual root built from Id and Version, not a location on
            // disk.
            string virtualRoot = "server-audio://" + manifest.Id + "/" + manifest.Version;
            return (virtualRoot, map);
        }

        private async Task EnsureInMemoryAsync(
            SoundsetManifest manifest,
            SoundsetFile f,
            string audioRef,
            Func<string, string> toAbsoluteUrl,
            SemaphoreSlim sem)
        {
            // Checked before waiting so already-buffered files do not occupy a semaphore slot;
            // checked again after acquiring because another task may have stored it while this one
            // waited.
            if (ServerAudioBuffer.Contains(audioRef))
            {
                return;
            }

            // The wait sits outside the try so the finally block releases only a slot that was
            // actually acquired; early returns inside the try still release it.
            await sem.WaitAsync().ConfigureAwait(false);
            try
            {
                if (ServerAudioBuffer.Contains(audioRef))
                {
                    return;
                }

                // The protected path is kept separately because the legacy fallback derives its
                // candidate paths from it.
                string protectedUrl = SoundsetAssetUrls.ToProtectedApiPath(f.Url);
                string url = toAbsoluteUrl(protectedUrl);
                byte[] bytes = await DownloadWithLegacyFallbackAsync(url, protectedUrl, toAbsoluteUrl).ConfigureAwait(false);

                if (!SoundsetAudioValidation.IsValidAudioPayload(bytes))
                {
                    // Up to the first 120 bytes, decoded as UTF-8, go into the error message so a
                    // text response can be recognised in the log.
                    string preview = bytes.Length > 0
                        ? System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 120)).Trim()
                        : "(empty)";

                    throw new InvalidOperationException(
                        "Downloaded payload is not audio for key='" + f.Key + "'. Preview: " + preview);
                }

                // The hash is checked only when the manifest supplies one. On a mismatch, a
                // required key throws, and the catch below logs and wraps the error; an optional
                // key returns without storing and without logging.
                if (!string.IsNullOrWhiteSpace(f.Sha256))
                {
                    if (!VerifySha256(bytes, f.Sha256))
                    {
                        if (RequiredKeys.Contains(f.Key))
                        {
                            throw new InvalidOperationException(
                                "SHA256 mismatch for required key '" + f.Key + "'.");
                        }
                        return;
                    }
                }

                // The extension comes from the manifest URL, even when a legacy candidate supplied
                // the bytes.
                string extension = SoundsetAssetUrls.GetLocalFileExtension(f.Url);
                string bufferKey = ServerAudioBuffer.BuildKey(manifest.Id, manifest.Version, f.Key);

                ServerAudioBuffer.Store(bufferKey, bytes, extension);
            }
            catch (Exception ex)
            {
                Log.Warn("Sound download failed for key '{0}' in soundset '{1}'", f.Key, manifest.Id);
                Log.Error("Sound download exception", ex);

                // The original exception becomes the inner exception, so its cause survives the
                // rethrow.
                if (RequiredKeys.Contains(f.Key))
                {
                    throw new InvalidOperationException(
                        "Required sound could not be downloaded: key='" + f.Key + "'", ex);
                }
            }
            finally
            {
                sem.Release();
            }
        }

        /// <summary>
        /// Some soundset JSON files still reference the old Germany/* structure
        /// instead of _general/* and Germany/Classic. We first honour the
        /// protected URL exactly as provided by the manifest, then fall back to
        /// legacy candidates.
        /// </summary>
        private static async Task<byte[]> DownloadWithLegacyFallbackAsync(
            string url,
            string protectedUrl,
            Func<string, string> toAbsoluteUrl)
        {
            // The primary URL gets 3 attempts and each legacy candidate 2; a Germany/Highspeed
            // path can therefore cost up to 3 + 3×2 = 9 requests.
            try
            {
                return await DownloadWithRetriesAsync(url, 3).ConfigureAwait(false);
            }
            catch (Exception)
            {
                foreach (string candidate in LegacyProtectedUrlCandidates(protectedUrl))
                {
                    try
                    {
                        string candidateUrl = toAbsoluteUrl(candidate);
                        Log.Warn("Retrying sound download with legacy path: {0}", candidateUrl);
                        return await DownloadWithRetriesAsync(candidateUrl, 2).ConfigureAwait(false);
                    }
                    catch
                    {
                        // try next legacy candidate
                    }
                }

                // Rethrows the primary URL's exception, not the error from the last candidate, and
                // does so only after every candidate has failed.
                throw;
            }
        }

        /// <summary>
        /// Extracts candidate alternative protected URLs from a manifest URL.
        /// Tries the _general/* + Germany/Classic structure first, then
        /// progressively older paths.
        /// </summary>
        private static IEnumerable<string> LegacyProtectedUrlCandidates(string protectedUrl)
        {
            // Candidates are produced lazily from the "path" query parameter. A path under
            // _general/, an Austria/ path, or a path without a slash yields none.
            // Germany/Classic/x yields _general, then Germany/x. Germany/Highspeed/x yields
            // _general, Germany/Classic, then Germany. Any other Germany/x yields _general, then
            // Germany/Classic.
            if (string.IsNullOrWhiteSpace(protectedUrl))
            {
                yield break;
            }

            string path = ExtractSoundsetAssetPath(protectedUrl);
            if (string.IsNullOrWhiteSpace(path))
            {
                yield break;
            }

            if (path.StartsWith("_general/", StringComparison.OrdinalIgnoreCase))
            {
                yield break;
            }

            if (path.StartsWith("Germany/Classic/", StringComparison.OrdinalIgnoreCase))
            {
                string suffix = path.Substring("Germany/Classic/".Length);
                yield return SoundsetAssetUrls.ToProtectedApiPath(
                    "_general/" + MapGeneralSuffix(suffix));
                yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/" + suffix);
                yield break;
            }

            if (path.StartsWith("Germany/Highspeed/", StringComparison.OrdinalIgnoreCase))
            {
                string suffix = path.Substring("Germany/Highspeed/".Length);
                yield return SoundsetAssetUrls.ToProtectedApiPath(
                    "_general/" + MapGeneralSuffix(suffix));
                yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/Classic/" + suffix);
                yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/" + suffix);
                yield break;
            }

            if (path.StartsWith("Germany/", StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith("Germany/Classic/", StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith("Germany/Highspeed/", StringComparison.OrdinalIgnoreCase))
            {
                string suffix = path.Substring("Germany/".Length);
                yield return SoundsetAssetUrls.ToProtectedApiPath(
                    "_general/" + MapGeneralSuffix(suffix));
                yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/Classic/" + suffix);
                yield break;
            }

            // An unprefixed path such as "SFX/misc/click.ogg" yields "_general/click.ogg", then
            // "Germany/Classic/SFX/misc/click.ogg", then "Germany/SFX/misc/click.ogg".
            if (!string.IsNullOrWhiteSpace(path) && path.Contains('/', StringComparison.Ordinal)
                && !path.StartsWith("Germany/", StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith("Austria/", StringComparison.OrdinalIgnoreCase))
            {
                yield return SoundsetAssetUrls.ToProtectedApiPath("_general/" + MapGeneralSuffix(path));
                yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/Classic/" + path);
                yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/" + path);
            }
        }

        /// <summary>
        /// Flattens a few SFX/misc paths for the _general layout: "SFX/misc/applause/a.ogg" becomes
        /// "applause/a.ogg", and any unmatched suffix is returned unchanged.
        /// </summary>
        private static string MapGeneralSuffix(string suffix)
        {
            if (string.Equals(suffix, "SFX/misc/main_menu.ogg", StringComparison.OrdinalIgnoreCase))
            {
                return "main_menu.ogg";
            }

            if (string.Equals(suffix, "SFX/misc/click.ogg", StringComparison.OrdinalIgnoreCase))
            {
                return "click.ogg";
            }

            if (suffix.StartsWith("SFX/misc/applause/", StringComparison.OrdinalIgnoreCase))
            {
                return "applause/" + suffix.Substring("SFX/misc/applause/".Length);
            }

            return suffix;
        }

        /// <summary>
        /// Returns the unescaped value of the first "path=" query parameter, e.g.
        /// "?path=Germany%2FClassic%2Fx.ogg" gives "Germany/Classic/x.ogg", or null when the URL
        /// has no '?' or no such parameter.
        /// </summary>
        private static string ExtractSoundsetAssetPath(string protectedUrl)
        {
            int idx = protectedUrl.IndexOf('?', StringComparison.Ordinal);
            if (idx < 0)
            {
                return null;
            }

            foreach (string pair in protectedUrl.Substring(idx + 1).Split(
                '&',
                StringSplitOptions.RemoveEmptyEntries))
            {
                if (!pair.StartsWith("path=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return Uri.UnescapeDataString(pair.Substring("path=".Length));
            }

            return null;
        }

        /// <summary>
        /// Runs the attempts in sequence with CancellationToken.None, so only the per-request
        /// timeout ends a hanging request; after all attempts fail it throws HttpRequestException
        /// carrying the last error.
        /// </summary>
        private static async Task<byte[]> DownloadWithRetriesAsync(string url, int attempts)
        {
            Exception? last = null;

            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    if (i > 1)
                    {
                        Log.Warn("Retrying sound download ({0}/{1}): {2}", i, attempts, url);
                    }

                    return await LicensedHttp.GetBytesAsync(Http, url, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    last = ex;

                    try
                    {
                        // Waits 300 ms after the first failure, 900 ms after the second and 1800
                        // ms after any later one, including after the final attempt; three failed
                        // attempts therefore add 3 seconds of waiting.
                        int delay = i == 1 ? 300 : i == 2 ? 900 : 1800;
                        await Task.Delay(delay).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }

            throw new HttpRequestException(
                "Download failed after " + attempts + " attempts: " + url,
                last);
        }

        /// <summary>
        /// An expected value that is blank after trimming counts as a match, and any exception
        /// while hashing counts as a mismatch.
        /// </summary>
        private static bool VerifySha256(byte[] bytes, string expectedHex)
        {
            try
            {
                string hexNormalizedExpectedHex = expectedHex.Trim().ToLowerInvariant();

                if (string.IsNullOrWhiteSpace(hexNormalizedExpectedHex))
                {
                    return true;
                }

                // Both sides are lowercase hex, so the expected value must be the 64-character hex
                // form of the digest.
                string hex = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                return string.Equals(hex, hexNormalizedExpectedHex, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
