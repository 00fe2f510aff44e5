/*
 * Picks a soundset from the server catalog, loads its manifest, rewrites the manifest's file URLs
 * into protected API paths, and keeps two case-insensitive maps from logical sound keys. One map
 * holds manifest entries (URLs, loop regions, stop times) and the other holds cached audio
 * references. InitializeAsync memoises one InitializeCoreAsync run, which awaits caching of the
 * menu startup music and then starts two background jobs: a startup-priority pass and a full
 * download. Each job replaces the audio map only if its manifest is still the current one. Lookups
 * such as Resolve succeed only for keys whose audio reference ServerAudioBuffer reports as
 * present, so callers that need every sound should await WaitForFullCacheAsync first.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Soundsets
{
    /// <summary>
    /// Holds mutable initialization state with no locking, so the task fields and maps are replaced
    /// wholesale rather than edited in place.
    /// </summary>
    public sealed class SoundsetManager
    {
        /// <summary>
        /// Replaced by the resolved catalog id during initialization, and again if a fallback
        /// manifest is used. It is also the last choice when neither a caller id nor a server
        /// active id is available.
        /// </summary>
        public string SelectedSoundsetId { get; private set; } = "Germany/Classic";

        /// <summary>
        /// Memoised initialization run; InitializeAsync reuses it unless it faulted or was
        /// cancelled.
        /// </summary>
        private System.Threading.Tasks.Task _initTask;
        /// <summary>
        /// Background full download; IsFullyCached reads its state, and it is null before
        /// initialization finishes and after any reset.
        /// </summary>
        private System.Threading.Tasks.Task _fullCacheTask;
        private System.Threading.Tasks.Task _startupPriorityTask;

        internal System.Threading.Tasks.Task StartupPriorityCacheTask => _startupPriorityTask;
        public string CurrentSoundsetRef { get; private set; }
        public SoundsetManifest CurrentManifest { get; private set; }
        public bool IsFullyCached => _fullCacheTask?.IsCompletedSuccessfully == true;

        private readonly SoundsetCatalogClient _catalog = new SoundsetCatalogClient();
        private readonly SoundsetCacheService _cache = new SoundsetCacheService();
        private readonly SoundsetAudioRouter _router = new SoundsetAudioRouter();

        // logical key -> local file path (cached)
        private Dictionary<string, string> _keyToAudioRef =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Manifest entries by key, used for loop and stop metadata and for reverse lookups by URL;
        /// rebuilt from the manifest on each initialization.
        /// </summary>
        private Dictionary<string, SoundsetFile> _keyToFile = new Dictionary<string, SoundsetFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The order matters: ResolveCatalogItem and LoadManifestWithFallbackAsync try these in
        /// sequence after the preferred soundset.
        /// </summary>
        private static readonly string[] DefaultSoundsetFallbacks = { "Germany/Classic", "Germany", "Germany/Highspeed" };

        /// <summary>
        /// Checks only the manifest, not the cache, so it can be true before the file is
        /// downloaded; Resolve uses this to tell an unknown key from one not cached yet.
        /// </summary>
        public bool HasManifestKey(string key)
            => !string.IsNullOrWhiteSpace(key) && _keyToFile.ContainsKey(key);

        public bool IsKeyCached(string key)
            => HasCachedKey(key);

        /// <summary>
        /// Reset the initialization state to allow re-initialization.
        /// This is needed when significant audio settings change (e.g., equalizer)
        /// that require sounds to be re-cached and reloaded.
        /// </summary>
        public void ResetInitialization()
        {
            // Clearing the task fields makes the next InitializeAsync start a fresh core run.
            // Background jobs still running are not stopped, but their results are dropped because
            // CurrentManifest no longer matches their manifest.
            _initTask = null;
            _fullCacheTask = null;
            _startupPriorityTask = null;
            _keyToFile = new Dictionary<string, SoundsetFile>(StringComparer.OrdinalIgnoreCase);
            _keyToAudioRef = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CurrentManifest = null;
            CurrentSoundsetRef = null;
        }

        public Task EnsureMenuMusicReadyAsync(string preferredId = null)
        {
            // Skips initialization entirely when the startup music is already cached, even if no
            // initialization task exists.
            if (HasCachedKey("music.startup"))
                return Task.CompletedTask;

            return InitializeAsync(preferredId);
        }

        public Task InitializeAsync(string preferredId = null)
        {
            // A failed or cancelled run is dropped so the next call retries. A successful or still
            // running run is shared by all callers, even when they pass a different preferredId.
            if (_initTask != null && (_initTask.IsFaulted || _initTask.IsCanceled))
                _initTask = null;

            return _initTask ?? (_initTask = InitializeCoreAsync(preferredId));
        }

        public Task ForceInitializeAsync(string preferredId = null)
        {
            // The reset is needed because InitializeAsync would otherwise return the already
            // completed task and load nothing.
            ResetInitialization();
            return InitializeAsync(preferredId);
        }

        public async Task WaitForFullCacheAsync(string preferredId = null)
        {
            // Initialization must finish first because it is what schedules both background tasks.
            // The priority pass is then awaited before the full download.
            await InitializeAsync(preferredId).ConfigureAwait(false);

            // A faulted or cancelled task is cleared instead of awaited, so its exception is not
            // rethrown from here.
            if (_startupPriorityTask != null && (_startupPriorityTask.IsFaulted || _startupPriorityTask.IsCanceled))
                _startupPriorityTask = null;

            if (_startupPriorityTask != null)
                await _startupPriorityTask.ConfigureAwait(false);

            if (_fullCacheTask != null && (_fullCacheTask.IsFaulted || _fullCacheTask.IsCanceled))
                _fullCacheTask = null;

            if (_fullCacheTask != null)
                await _fullCacheTask.ConfigureAwait(false);
        }

        public async Task<bool> TrySwitchSoundsetAsync(string soundsetId)
        {
            // Blank ids and the already selected id return false without work; the comparison uses
            // the raw id, without the alias normalisation applied later.
            if (string.IsNullOrWhiteSpace(soundsetId))
                return false;

            if (string.Equals(soundsetId, SelectedSoundsetId, StringComparison.OrdinalIgnoreCase))
                return false;

            // Clearing only the task fields forces a new core run with the requested id; the key
            // maps keep the old soundset's entries until InitializeCoreAsync replaces them.
            _initTask = null;
            _fullCacheTask = null;
            _startupPriorityTask = null;

            // Exceptions from initialization propagate, so true means initialization succeeded;
            // SelectedSoundsetId may still end up as a fallback rather than soundsetId.
            await InitializeAsync(soundsetId).ConfigureAwait(false);
            return true;
        }
        public Task InitializeFullAsync(string preferredId = null)
        {
            return WaitForFullCacheAsync(preferredId);
        }

        /// <summary>
        /// Waits for the background startup-priority caching step, if one is running.
        /// </summary>
        public async Task EnsureStartupPriorityReadyAsync()
        {
            if (_startupPriorityTask != null && (_startupPriorityTask.IsFaulted || _startupPriorityTask.IsCanceled))
                _startupPriorityTask = null;

            if (_startupPriorityTask != null)
                await _startupPriorityTask.ConfigureAwait(false);
        }

        private async Task InitializeCoreAsync(string preferredId)
        {
            string serverActiveId = null;
            // The server's active id is queried only when no caller preference is given; any
            // failure leaves it null so the current selection is used.
            if (string.IsNullOrWhiteSpace(preferredId))
            {
                try
                {
                    serverActiveId = await _catalog.GetActiveSoundsetIdAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Non-fatal: continue with local preference.
                }
            }

            var catalog = await _catalog.GetCatalogAsync(CancellationToken.None).ConfigureAwait(false);
            // Throwing here leaves _initTask faulted, so the next InitializeAsync call retries
            // from scratch.
            if (!catalog.Ok || catalog.Soundsets.Count == 0)
                throw new InvalidOperationException("No soundsets available on server.");

            // Priority is explicit id, then server active id, then current selection. Example:
            // with no preferredId and a server call that threw, the initial selection
            // Germany/Classic is used.
            var selectionId = preferredId ?? serverActiveId ?? SelectedSoundsetId;
            var item = ResolveCatalogItem(catalog, selectionId)
                       ?? throw new InvalidOperationException($"Soundset '{selectionId}' is not available on the server.");

            SelectedSoundsetId = item.Id;

            // The manifest may belong to a fallback soundset, in which case
            // LoadManifestWithFallbackAsync overwrites SelectedSoundsetId again.
            var manifest = await LoadManifestWithFallbackAsync(catalog, item, selectionId).ConfigureAwait(false)
                           ?? throw new InvalidOperationException($"Manifest could not be loaded for soundset '{item.Id}'.");

            // Normalize relative URLs against manifest URL
            NormalizeManifestUrls(manifest, item.ManifestUrl);

            // The maps are swapped before any download so manifest lookups work at once.
            // ToDictionary throws on two keys that differ only in case, which fails
            // initialization.
            CurrentManifest = manifest;
            _keyToFile = manifest.Files.ToDictionary(f => f.Key, f => f, StringComparer.OrdinalIgnoreCase);
            _keyToAudioRef = _cache.ComputeKeyToAudioRef(manifest);

            // Download only the music needed to start the menu.
            var startupPriorityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "music.startup"
            };

            // Awaited, with only the startup music key passed as keysOnly, so initialization
            // completes once that key is handled and the menu music can be resolved right after
            // InitializeAsync.
            var result = await _cache.EnsureCachedAsync(
                manifest,
                _router.ToAbsoluteUrl,
                requiredOnly: false,
                startupOnly: false,
                keysOnly: startupPriorityKeys).ConfigureAwait(false);

            CurrentSoundsetRef = result.soundsetRef;
            _keyToAudioRef = result.keyToAudioRef;

            // Continue with the priority entries in the background.
            ScheduleStartupPriorityCache(manifest);

            // Download the complete soundset in the background.
            ScheduleFullCacheDownload(manifest);
        }

        /// <summary>
        /// Does not start a second job while one is still running; a completed one is replaced.
        /// </summary>
        private void ScheduleStartupPriorityCache(SoundsetManifest manifest)
        {
            var existing = _startupPriorityTask;
            if (existing != null && !existing.IsCompleted)
                return;

            _startupPriorityTask = DownloadStartupPriorityAsync(manifest);
        }

        private async Task DownloadStartupPriorityAsync(SoundsetManifest manifest)
        {
            try
            {
                // Same call as the full download except that startupOnly is set.
                var result = await _cache.EnsureCachedAsync(
                    manifest,
                    _router.ToAbsoluteUrl,
                    requiredOnly: false,
                    startupOnly: true,
                    keysOnly: null).ConfigureAwait(false);

                // A soundset switched in meanwhile owns the audio map now.
                if (!ReferenceEquals(CurrentManifest, manifest))
                    return;

                CurrentSoundsetRef = result.soundsetRef;
                _keyToAudioRef = result.keyToAudioRef;
            }
            catch (Exception ex)
            {
                // Logging has its own try so a logging failure cannot fault the task, and this
                // task ends without an exception.
                try { WerWirdMillionaer.Utils.Log.Warn("Soundset startup-priority cache failed (non-fatal): {0}", ex.Message); } catch { }
            }
        }

       
        /// <summary>
        /// A key counts as cached only when it has an audio reference and
        /// ServerAudioBuffer.Contains confirms it. A null key throws from TryGetValue.
        /// </summary>
        private bool HasCachedKey(string key)
        {
            return _keyToAudioRef.TryGetValue(key, out var path) && ServerAudioBuffer.Contains(path);
        }

        /// <summary>
        /// Schedules a background full-soundset download that runs once after the
        /// soundset manifest has been loaded.  The task is guarded so that only one
        /// full-cache job runs at a time even when InitializeAsync is retried.
        /// </summary>
        private void ScheduleFullCacheDownload(SoundsetManifest manifest)
        {
            // Only start if no full-cache task is already in progress.
            var existing = _fullCacheTask;
            // A running download keeps going, and the new manifest is not scheduled.
            if (existing != null && !existing.IsCompleted)
                return;

            _fullCacheTask = DownloadFullCacheAsync(manifest);
        }

        private async Task DownloadFullCacheAsync(SoundsetManifest manifest)
        {
            try
            {

                // No filter flags are set here, unlike the two earlier passes.
                var result = await _cache.EnsureCachedAsync(
                    manifest,
                    _router.ToAbsoluteUrl,
                    requiredOnly: false,
                    startupOnly: false,
                    keysOnly: null).ConfigureAwait(false);

                // A soundset switched in meanwhile owns the audio map now.
                if (!ReferenceEquals(CurrentManifest, manifest))
                    return;

                CurrentSoundsetRef = result.soundsetRef;
                _keyToAudioRef = result.keyToAudioRef;
            }
            catch (Exception ex)
            {
                try { WerWirdMillionaer.Utils.Log.Warn("Soundset full cache failed (non-fatal): {0}", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns null, empty or whitespace input unchanged.
        /// </summary>
        private static string NormalizeSoundsetId(string soundsetId)
        {
            if (string.IsNullOrWhiteSpace(soundsetId))
                return soundsetId;

            // Example: " Germany " trims to "Germany" and maps to "Germany/Classic", while
            // "germany/classic" is returned as trimmed.
            var normalized = soundsetId.Trim();

            // Backward-compatible alias: existing settings may still store "Germany".
            if (string.Equals(normalized, "Germany", StringComparison.OrdinalIgnoreCase))
                return "Germany/Classic";

            return normalized;
        }

        /// <summary>
        /// Tries the normalised preference, then each default fallback not already listed, matching
        /// catalog ids case-insensitively. If none match, it returns the first catalog entry, so it
        /// returns null only for an empty catalog. Example: "Germany" becomes "Germany/Classic", so
        /// the candidates are Germany/Classic, Germany and Germany/Highspeed.
        /// </summary>
        private static SoundsetCatalogItem ResolveCatalogItem(SoundsetCatalogResponse catalog, string preferredId)
        {
            var candidatesToTry = new List<string>();

            var normalizedPreferred = NormalizeSoundsetId(preferredId);
            if (!string.IsNullOrWhiteSpace(normalizedPreferred))
                candidatesToTry.Add(normalizedPreferred);

            foreach (var fallback in DefaultSoundsetFallbacks)
            {
                if (!candidatesToTry.Any(c => string.Equals(c, fallback, StringComparison.OrdinalIgnoreCase)))
                    candidatesToTry.Add(fallback);
            }

            foreach (var candidate in candidatesToTry)
            {
                var item = catalog.Soundsets
                    .FirstOrDefault(x => string.Equals(x.Id, candidate, StringComparison.OrdinalIgnoreCase));
                if (item != null)
                    return item;
            }

            return catalog.Soundsets.FirstOrDefault();
        }

        private async Task<SoundsetManifest> LoadManifestWithFallbackAsync(
            SoundsetCatalogResponse catalog,
            SoundsetCatalogItem primaryItem,
            string preferredId)
        {
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Candidates are the primary item followed by each default fallback that exists in the
            // catalog, without repeating an id.
            var candidates = new List<SoundsetCatalogItem> { primaryItem };

            foreach (var fallback in DefaultSoundsetFallbacks)
            {
                var alt = catalog.Soundsets.FirstOrDefault(
                    x => string.Equals(x.Id, fallback, StringComparison.OrdinalIgnoreCase));
                if (alt != null && !candidates.Any(q => string.Equals(q.Id, alt.Id, StringComparison.OrdinalIgnoreCase)))
                    candidates.Add(alt);
            }

            foreach (var item in candidates)
            {
                if (!tried.Add(item.Id))
                    continue;

                // A null manifest moves on to the next candidate, but an exception from
                // GetManifestAsync is not caught here and ends the whole search.
                var manifest = await _catalog.GetManifestAsync(item.ManifestUrl, CancellationToken.None).ConfigureAwait(false);
                if (manifest != null)
                {
                    // Records the id whose manifest actually loaded, which may differ from
                    // primaryItem.
                    SelectedSoundsetId = item.Id;
                    return manifest;
                }

                try { Log.Warn("Soundset manifest load failed for {0}", item.Id); } catch { }
            }

            // Null only when every candidate returned no manifest; InitializeCoreAsync turns that
            // into an exception.
            return null;
        }
        private static void NormalizeManifestUrls(SoundsetManifest manifest, string manifestUrl)
        {
            // Use the soundset id (path by convention on the server) as base.
            var soundsetId = (manifest.Id ?? string.Empty)
                .Trim()
                .Replace('\\', '/')
                .TrimEnd('/');

            foreach (var f in manifest.Files)
            {
                // Entries without a URL are left untouched.
                if (string.IsNullOrWhiteSpace(f.Url))
                    continue;

                var raw = f.Url.Trim().Replace('\\', '/');

                // Absolute URLs with a scheme are kept, with only backslashes replaced.
                if (raw.Contains("://", StringComparison.Ordinal))
                {
                    f.Url = raw;
                    continue;
                }

                 // URLs already pointing at the file endpoint only get their path query qualified
                 // with the soundset id.
                 if (raw.Contains("/wwm/api/soundset_file.php", StringComparison.OrdinalIgnoreCase))
                 {
                     f.Url = NormalizeProtectedApiUrl(raw, soundsetId);
                     continue;
                 }
                if (raw.StartsWith("/wwm/assets/soundsets/", StringComparison.OrdinalIgnoreCase))
                {
                     f.Url = SoundsetAssetUrls.ToProtectedApiPath(raw);
                    continue;
                }

                // Other root-relative URLs are kept as they are.
                if (raw.StartsWith("/", StringComparison.Ordinal))
                {
                    f.Url = raw;
                    continue;
                }

                if (raw.StartsWith("./", StringComparison.Ordinal))
                    raw = raw.Substring(2);

                // Example: with id "Germany/Classic", "./Sounds/a.ogg" becomes "Sounds/a.ogg",
                // which has no known root, so "Germany/Classic/Sounds/a.ogg" is converted.
                // "_general/x.ogg" is converted without a prefix.
                if (IsFullyQualifiedSoundsetAssetPath(raw))
                {
                    f.Url = SoundsetAssetUrls.ToProtectedApiPath(raw);
                }
                else if (!string.IsNullOrEmpty(soundsetId))
                {
                    f.Url = SoundsetAssetUrls.ToProtectedApiPath(soundsetId + "/" + raw);
                }
                else
                {
                    f.Url = SoundsetAssetUrls.ToProtectedApiPath(raw);
                }
            }
        }

        /// <summary>
        /// Paths starting with one of these roots are already qualified and must not get the
        /// manifest id prefixed. The trailing slash keeps a longer first segment from matching.
        /// </summary>
        private static readonly string[] KnownSoundsetRoots = { "_general/", "Germany/Classic/", "Germany/Highspeed/", "Germany/", "Austria/" };

        private static bool IsFullyQualifiedSoundsetAssetPath(string url)
        {
            foreach (var root in KnownSoundsetRoots)
            {
                if (url.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string NormalizeProtectedApiUrl(string url, string soundsetId)
        {
            // Adds a leading slash. URLs with no query, no path parameter or an already qualified
            // path are returned with only that change.
            var normalized = url.StartsWith("/", StringComparison.Ordinal) ? url : "/" + url;
            var queryStart = normalized.IndexOf('?', StringComparison.Ordinal);
            if (queryStart < 0)
                return normalized;

            var path = ExtractPathQueryValue(normalized.Substring(queryStart + 1));
            if (string.IsNullOrWhiteSpace(path))
                return normalized;

            path = path.Trim().Replace('\\', '/');
            if (IsFullyQualifiedSoundsetAssetPath(path))
                return normalized;

            // Example: a path query of "Sounds%2Fa.ogg" under id "Austria" decodes to
            // "Sounds/a.ogg" and is converted as "Austria/Sounds/a.ogg".
            if (!string.IsNullOrEmpty(soundsetId))
                path = soundsetId.Trim().Replace('\\', '/').TrimEnd('/') + "/" + path.TrimStart('/');

            return SoundsetAssetUrls.ToProtectedApiPath(path);
        }

        /// <summary>
        /// Returns the decoded value of the first "path=" parameter, matched case-insensitively, or
        /// null. An empty "path=" yields an empty string, which the caller treats like a missing
        /// value.
        /// </summary>
        private static string ExtractPathQueryValue(string query)
        {
            foreach (var keyValue in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                if (keyValue.StartsWith("path=", StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(keyValue["path=".Length..]);
            }

            return null;
        }

        /// <summary>
        /// Convenience overloads with the same rules as TryGetLoopRegionMs.
        /// </summary>
        public bool TryGetLoop(string key, out int startMs, out int endMs)
            => TryGetLoopRegionMs(key, out startMs, out endMs);

        public bool TryGetLoop(string key, out int startMs, out int endMs, out int? crossfadeMs)
            => TryGetLoopRegionMs(key, out startMs, out endMs, out crossfadeMs);

        /// <summary>
        /// Returns false, with both outputs zero, when the key is unknown, has no loop, or the
        /// region is empty or reversed. Example: start 1000 and end 1000 returns false.
        /// </summary>
        public bool TryGetLoopRegionMs(string key, out int startMs, out int endMs)
        {
            startMs = 0;
            endMs = 0;
            if (!_keyToFile.TryGetValue(key, out var f) || f.Loop == null)
                return false;

            if (f.Loop.EndMs <= f.Loop.StartMs)
                return false;

            startMs = f.Loop.StartMs;
            endMs = f.Loop.EndMs;
            return true;
        }

        public bool TryGetLoopRegionMs(string key, out int startMs, out int endMs, out int? crossfadeMs)
        {
            startMs = 0;
            endMs = 0;
            crossfadeMs = null;
            if (!_keyToFile.TryGetValue(key, out var f) || f.Loop == null)
                return false;

            if (f.Loop.EndMs <= f.Loop.StartMs)
                return false;

            startMs = f.Loop.StartMs;
            endMs = f.Loop.EndMs;
            // Copied as given and then filtered below.
            crossfadeMs = f.Loop.CrossfadeMs;

            // Normalise: treat CrossfadeMs of 0 or negative as "no crossfade"
            if (crossfadeMs.HasValue && crossfadeMs.Value <= 0)
                crossfadeMs = null;

            return true;
        }

        /// <summary>
        /// Only positive StopMs values count; a missing, zero or negative value returns false with
        /// stopMs 0.
        /// </summary>
        public bool TryGetStopAfterMs(string key, out int stopMs)
        {
            stopMs = 0;
            if (!_keyToFile.TryGetValue(key, out var f))
                return false;
            if (!f.StopMs.HasValue || f.StopMs.Value <= 0)
                return false;
            stopMs = f.StopMs.Value;
            return true;
        }

        public bool TryResolve(string key, out string path)
        {
            // Needs both a mapped reference and ServerAudioBuffer confirmation; on failure path is
            // set to the empty string rather than left as the map's output.
            if (_keyToAudioRef.TryGetValue(key, out path) && ServerAudioBuffer.Contains(path))
                return true;

            path = string.Empty;
            return false;
        }

        /// <summary>
        /// Throws KeyNotFoundException with one of two messages: the key is unknown to the
        /// manifest, or it is known but not cached yet, for example before the background download
        /// reaches it.
        /// </summary>
        public string Resolve(string key)
        {
            if (TryResolve(key, out var p))
                return p;

            if (!HasManifestKey(key))
                throw new KeyNotFoundException($"Sound key not found in manifest: '{key}'");

            throw new KeyNotFoundException($"Sound key not cached yet: '{key}'");
        }

        public IReadOnlyList<string> GetCachedAudioRefs()
        {
            // Several keys may share one reference, so duplicates are removed case-insensitively;
            // the list is a snapshot of the current map.
            return _keyToAudioRef.Values
                .Where(p => ServerAudioBuffer.Contains(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Best-effort mapping from a resource path (e.g.
        /// "<c>Soundsets/Germany/Highspeed/Sounds/jetzt_spielen_wir_um_eine_million</c>")
        /// back to a cached audio reference.  Returns null
        /// when the path cannot be resolved.
        /// </summary>
        public string TryResolveAssetPath(string assetPath)
        {
            if (string.IsNullOrWhiteSpace(assetPath))
                return null;

            var normalized = assetPath.Replace('\\', '/');

            // Strip everything up to and including the "/soundsets/" root, e.g.
            // "x/soundsets/_general/Streaming_/milestone_01.ogg" -> "_general/Streaming_/milestone_01.ogg"
            const string soundsetsRoot = "/soundsets/";
            // The match needs "/soundsets/" with slashes on both sides, compared
            // case-insensitively.
            int idx = normalized.IndexOf(soundsetsRoot, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;

            var afterRoot = normalized.Substring(idx + soundsetsRoot.Length);

            // First segment is the "soundset id"; the rest is the relative file path.
            var slashIdx = afterRoot.IndexOf('/');
            // Rejects an empty first segment or a missing second slash, e.g. "x/soundsets/a.ogg"
            // leaves "a.ogg", which has no slash and gives null.
            if (slashIdx <= 0)
                return null;

            // The soundset segment is discarded, so only the relative part is matched below.
            var relative = afterRoot.Substring(slashIdx + 1);

            // Find any manifest entry whose Url contains this relative path.
            foreach (var kv in _keyToFile)
            {
                // This is a substring test, so the first entry in dictionary order whose URL
                // contains the path wins. Entries whose audio is not cached are skipped so a later
                // entry can still match.
                if (kv.Value.Url.Contains(relative, StringComparison.OrdinalIgnoreCase))
                {
                    if (_keyToAudioRef.TryGetValue(kv.Key, out var path) && ServerAudioBuffer.Contains(path))
                        return path;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Loop metadata read from JSON with camelCase names. TryGetLoopRegionMs rejects regions whose
    /// end is not after their start and treats crossfades of zero or less as none.
    /// </summary>
    public sealed class LoopRegion
    {
        [JsonPropertyName("startMs")]
        public int StartMs { get; set; }

        [JsonPropertyName("endMs")]
        public int EndMs { get; set; }

        /// <summary>
        /// Optional crossfade duration in milliseconds.
        /// 0 or null = no crossfade.
        /// </summary>
        [JsonPropertyName("crossfadeMs")]
        public int? CrossfadeMs { get; set; }
    }
}
