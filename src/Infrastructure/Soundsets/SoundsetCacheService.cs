/*
 * Downloads the audio files listed in a soundset manifest into the in-memory ServerAudioBuffer, up
 * to 12 at a time per call, and returns logical server-audio references for each sound key. Each
 * file is first fetched from the protected endpoint with retries, then from fallback storage paths
 * derived from its asset path. It then goes through payload and SHA-256 checks before it is
 * stored. Failures of keys in the required set are thrown out of EnsureCachedAsync, while failures
 * of other keys leave that sound unloaded.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Soundsets;

public sealed class SoundsetCacheService
{
    /// <summary>
    /// One client is shared by all downloads, with gzip/deflate decompression and a 120-second
    /// timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
    })
    {
        Timeout = TimeSpan.FromSeconds(120),
    };

    /// <summary>
    /// These properties are expression-bodied, so SoundKeys.Set is called again on each access.
    /// </summary>
    private static IReadOnlySet<string> RequiredKeys => SoundKeys.Set("required");
    private static IReadOnlySet<string> StartupPriorityKeys => SoundKeys.Set("startup_priority");

    /// <summary>Keys that must be in RAM before the game loop starts.</summary>
    public static IReadOnlyCollection<string> StartupPriorityKeyList => StartupPriorityKeys;

    /// <summary>
    /// Downloads manifest audio into RAM only, optionally filtered by key set.
    /// </summary>
    /// <returns><c>"server-audio://" + soundsetId + "/" + version</c> and key→ref map.</returns>
    public async Task<(string AudioRef, Dictionary<string, string> KeyToPath)> EnsureCachedAsync(
        SoundsetManifest manifest,
        Func<string, string> toAbsoluteUrl,
        bool requiredOnly = false,
        bool startupOnly = false,
        IReadOnlySet<string>? keysOnly = null)
    {
        // The map covers every manifest file that has a key and a URL, including files filtered
        // out below, so callers also get references for sounds not downloaded in this call.
        var map = ComputeKeyToAudioRef(manifest);

        // Parallel downloads, limited to 12 at a time.
        var sem = new SemaphoreSlim(12, 12);
        var tasks = new List<Task>();
        foreach (var f in manifest.Files)
        {
            if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Url))
                continue;
            // The filters combine, so a file is downloaded only when it passes every filter that
            // is set. For example, startupOnly and requiredOnly together keep only keys that are
            // in both sets.
            if (keysOnly != null && !keysOnly.Contains(f.Key))
                continue;
            if (startupOnly && !StartupPriorityKeys.Contains(f.Key))
                continue;
            if (requiredOnly && !RequiredKeys.Contains(f.Key))
                continue;
            if (!map.TryGetValue(f.Key, out var audioRef))
                continue;
            tasks.Add(EnsureInMemoryAsync(manifest, f, audioRef, toAbsoluteUrl, sem));
        }

        // WhenAll lets every task finish and then rethrows if any task failed, which here happens
        // only for required keys.
        await Task.WhenAll(tasks).ConfigureAwait(false);

        var gameAudioRef = $"server-audio://{manifest.Id}/{manifest.Version}";
        return (gameAudioRef, map);
    }

    /// <summary>Map capability keys to logical audio refs.</summary>
    public Dictionary<string, string> ComputeKeyToAudioRef(SoundsetManifest manifest)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.Files)
        {
            if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Url))
                continue;
            var audioRef = ServerAudioBuffer.BuildKey(manifest.Id, manifest.Version, f.Key);
            map[f.Key] = $"server-audio://{audioRef}";
        }
        return map;
    }

    private async Task EnsureInMemoryAsync(
        SoundsetManifest manifest,
        SoundsetFile f,
        string audioRef,
        Func<string, string> toAbsoluteUrl,
        SemaphoreSlim sem)
    {
        // Checked once before waiting, to skip the semaphore for sounds already in memory, and
        // again after acquiring it, because another task or call may have stored the sound in the
        // meantime.
        if (ServerAudioBuffer.Contains(audioRef))
            return;

        // WaitAsync sits outside the try, so the finally releases only a slot that this task
        // actually acquired.
        await sem.WaitAsync().ConfigureAwait(false);
        try
        {
            if (ServerAudioBuffer.Contains(audioRef))
                return;

            var protectedUrl = SoundsetAssetUrls.ToProtectedApiPath(f.Url);
            var bytes = await DownloadWithLegacyFallbackAsync(toAbsoluteUrl(protectedUrl), protectedUrl, toAbsoluteUrl)
                .ConfigureAwait(false);

            // A non-audio body, such as an error page, throws here and lands in the catch below,
            // so it is fatal only for required keys.
            if (!SoundsetAudioValidation.IsValidAudioPayload(bytes))
            {
                var preview = bytes.Length > 0
                    ? System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 120)).Trim()
                    : "(empty)";
                throw new InvalidOperationException(
                    $"Downloaded payload is not audio for key='{f.Key}'. Preview: {preview}");
            }

            // On a hash mismatch a required key throws, while any other key is left out of memory
            // with no log entry, because this return does not pass through the catch.
            if (!string.IsNullOrWhiteSpace(f.Sha256) && !VerifySha256(bytes, f.Sha256))
            {
                if (RequiredKeys.Contains(f.Key))
                    throw new InvalidOperationException($"SHA256 mismatch for required key '{f.Key}'.");
                return;
            }

            var ext = SoundsetAssetUrls.GetLocalFileExtension(f.Url);
            ServerAudioBuffer.Store(ServerAudioBuffer.BuildKey(manifest.Id, manifest.Version, f.Key), bytes, ext);
        }
        catch (Exception ex)
        {
            // Every failure is logged, and rethrowing only for required keys lets optional sounds
            // be missing without stopping the start.
            Log.Warn("Sound download failed for key '{0}' in soundset '{1}'", f.Key, manifest.Id);
            Log.Error("Sound download exception", ex);
            if (RequiredKeys.Contains(f.Key))
            {
                throw new InvalidOperationException(
                    $"Required sound could not be downloaded: key='{f.Key}'", ex);
            }
        }
        finally
        {
            sem.Release();
        }
    }

    private static async Task<byte[]> DownloadWithLegacyFallbackAsync(
        string url,
        string protectedUrl,
        Func<string, string> toAbsoluteUrl)
    {
        try
        {
            return await DownloadWithRetriesAsync(url, 3).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Fallback paths are tried lazily in order, with two attempts each, and the first one
            // that downloads is returned. If none does, the bare throw rethrows the primary
            // failure rather than a fallback one.
            foreach (var candidate in LegacyProtectedUrlCandidates(protectedUrl))
            {
                try
                {
                    var absolute = toAbsoluteUrl(candidate);
                    Log.Warn("Retrying sound download with legacy path: {0}", absolute);
                    return await DownloadWithRetriesAsync(absolute, 2).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Builds fallback endpoint paths from the path parameter of the protected URL. For example,
    /// Germany/Highspeed/intro.mp3 yields _general/ plus the mapped suffix, then
    /// Germany/Classic/intro.mp3, then Germany/intro.mp3. Austria/x.mp3, a path without a slash, or
    /// any _general/ path yields none.
    /// </summary>
    private static IEnumerable<string> LegacyProtectedUrlCandidates(string protectedUrl)
    {
        if (string.IsNullOrWhiteSpace(protectedUrl))
            yield break;

        var path = ExtractSoundsetAssetPath(protectedUrl);
        if (string.IsNullOrWhiteSpace(path))
            yield break;

        // _general paths have no legacy alternatives.
        if (path.StartsWith("_general/", StringComparison.OrdinalIgnoreCase))
            yield break;

        // Germany/Classic/X -> _general/... or Germany/X
        if (path.StartsWith("Germany/Classic/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["Germany/Classic/".Length..];
            yield return SoundsetAssetUrls.ToProtectedApiPath("_general/" + MapGeneralSuffix(suffix));
            yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/" + suffix);
            yield break;
        }

        // Germany/Highspeed/X -> _general + Germany/Classic/X (+ Germany/X)
        if (path.StartsWith("Germany/Highspeed/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["Germany/Highspeed/".Length..];
            yield return SoundsetAssetUrls.ToProtectedApiPath("_general/" + MapGeneralSuffix(suffix));
            yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/Classic/" + suffix);
            yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/" + suffix);
            yield break;
        }

        // Germany/X -> _general + Germany/Classic/X
        if (path.StartsWith("Germany/", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("Germany/Classic/", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("Germany/Highspeed/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["Germany/".Length..];
            yield return SoundsetAssetUrls.ToProtectedApiPath("_general/" + MapGeneralSuffix(suffix));
            yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/Classic/" + suffix);
            yield break;
        }

        // Generic path relative/X.ext -> _general/X + Germany/Classic/X + Germany/X
        if (!path.Contains('/', StringComparison.Ordinal))
            yield break;
        if (path.StartsWith("Germany/", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("Austria/", StringComparison.OrdinalIgnoreCase))
            yield break;

        yield return SoundsetAssetUrls.ToProtectedApiPath("_general/" + MapGeneralSuffix(path));
        yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/Classic/" + path);
        yield return SoundsetAssetUrls.ToProtectedApiPath("Germany/" + path);
    }

    private static string MapGeneralSuffix(string suffix)
        => SoundKeys.MapGeneralSuffix(suffix);

    /// <summary>
    /// Returns the decoded value of the first path parameter, or null when there is no query or no
    /// such parameter.
    /// </summary>
    private static string? ExtractSoundsetAssetPath(string protectedUrl)
    {
        var q = protectedUrl.IndexOf('?', StringComparison.Ordinal);
        if (q < 0)
            return null;

        foreach (var part in protectedUrl[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("path=", StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(part["path=".Length..]);
        }

        return null;
    }

    private static async Task<byte[]> DownloadWithRetriesAsync(string url, int attempts)
    {
        Exception? last = null;
        for (var i = 1; i <= attempts; i++)
        {
            try
            {
                if (i > 1)
                    Log.Warn("Retrying sound download ({0}/{1}): {2}", i, attempts, url);
                return await WerWirdMillionaer.Licensing.LicensedHttp.GetBytesAsync(Http, url).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                last = ex;
                // The backoff is 300 ms, then 900 ms, then 1800 ms for every later attempt. The
                // delay also follows the last failed attempt, so three failed attempts wait 3000
                // ms in total before throwing.
                try { await Task.Delay(i == 1 ? 300 : i == 2 ? 900 : 1800).ConfigureAwait(false); } catch { }
            }
        }

        // The last exception is kept as the inner exception.
        throw new HttpRequestException($"Download failed after {attempts} attempts: {url}", last);
    }

    private static bool VerifySha256(byte[] bytes, string expectedHex)
    {
        try
        {
            // An expected hash that is blank after trimming counts as a match. The comparison
            // ignores the case of hex letters, and any exception counts as a mismatch.
            expectedHex = expectedHex.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(expectedHex))
                return true;
            var hash = SHA256.HashData(bytes);
            var actual = Convert.ToHexString(hash).ToLowerInvariant();
            return string.Equals(actual, expectedHex, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
