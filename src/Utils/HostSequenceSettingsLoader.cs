/*
 * Builds HostSequenceSettings from configs/host_sequence.json under the app's base directory, then
 * overlays configs/host_sequence.<key>.json for the active game variant reported by
 * ApiGameVariantRepository. Missing, blank or unreadable files and a failing variant lookup are
 * treated as absent, so the fallback is the built-in defaults. The variant file is read with
 * options that start every field empty or zero, so Merge can tell which fields the file actually
 * sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using WerWirdMillionaer.Infrastructure;

namespace WerWirdMillionaer.Utils
{
    public static class HostSequenceSettingsLoader
    {
        /// <summary>
        /// Lenient parsing: case-insensitive names, with comments and trailing commas allowed.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        // Variant: fehlende Felder bleiben leer/0, damit im Merge die globale Datei gewinnt
        private static readonly JsonSerializerOptions _variantJsonOptions = new(_jsonOptions)
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { ti => { if (ti.Type == typeof(HostSequenceSettings)) ti.CreateObject = () => new HostSequenceSettings { IntroKey = "", PreKey = "", EntranceKey = "", IntroDurationSeconds = 0, IntroToPreCrossfadeMs = 0, PreToEntranceCrossfadeMs = 0, TinyFadeInMs = 0 }; } }
            }
        };

        /// <summary>
        /// A variant file that sets only IntroDurationSeconds to 12 yields the global keys and
        /// crossfades with a 12 s intro.
        /// </summary>
        public static async Task<HostSequenceSettings> LoadAsync()
        {
            var baseDir = AppContext.BaseDirectory;
            var configDir = Path.Combine(baseDir, "configs");

            // 1) Globale Default-Datei
            var defaultPath = Path.Combine(configDir, "host_sequence.json");
            var defaultSettings = await TryLoadFileAsync(defaultPath).ConfigureAwait(false);

            // Basis auf globale Datei setzen (falls vorhanden)
            var settings = defaultSettings ?? new HostSequenceSettings();

            // 2) aktiven Variant holen
            var variantKey = await TryGetActiveVariantKeyAsync().ConfigureAwait(false);
            // A blank or missing key skips the variant overlay entirely.
            if (!string.IsNullOrWhiteSpace(variantKey))
            {
                // A key of "kids" would read host_sequence.kids.json.
                var variantFile = Path.Combine(configDir, $"host_sequence.{variantKey}.json");
                var variantSettings = await TryLoadFileAsync(variantFile, _variantJsonOptions).ConfigureAwait(false);

                if (variantSettings != null)
                {
                    // Variant überschreibt nur gesetzte Werte
                    settings = Merge(settings, variantSettings);
                }
            }

            return settings;
        }

        /// <summary>
        /// Any exception from the repository yields null, so a lookup failure only means that no
        /// variant is applied.
        /// </summary>
        private static async Task<string?> TryGetActiveVariantKeyAsync()
        {
            try
            {
                using var repo = new ApiGameVariantRepository();
                var active = await repo.GetActiveAsync().ConfigureAwait(false);
                return active?.Variant?.Key?.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing, blank or malformed file and for JSON null; without options
        /// it uses the lenient global ones.
        /// </summary>
        private static async Task<HostSequenceSettings?> TryLoadFileAsync(string path, JsonSerializerOptions? options = null)
        {
            try
            {
                if (!File.Exists(path))
                    return null;

                var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(json))
                    return null;

                return JsonSerializer.Deserialize<HostSequenceSettings>(json, options ?? _jsonOptions);
            }
            catch
            {
                return null;
            }
        }

        private static HostSequenceSettings Merge(HostSequenceSettings @base, HostSequenceSettings @override)
        {
            return new HostSequenceSettings
            {
                // Strings: override gewinnt, wenn nicht leer
                IntroKey = !string.IsNullOrWhiteSpace(@override.IntroKey) ? @override.IntroKey : @base.IntroKey,
                PreKey = !string.IsNullOrWhiteSpace(@override.PreKey) ? @override.PreKey : @base.PreKey,
                EntranceKey = !string.IsNullOrWhiteSpace(@override.EntranceKey) ? @override.EntranceKey : @base.EntranceKey,

                // Numbers: override gewinnt, wenn > 0 (so bleiben Defaults stabil)
                IntroDurationSeconds = @override.IntroDurationSeconds > 0 ? @override.IntroDurationSeconds : @base.IntroDurationSeconds,
                IntroToPreCrossfadeMs = @override.IntroToPreCrossfadeMs > 0 ? @override.IntroToPreCrossfadeMs : @base.IntroToPreCrossfadeMs,
                PreToEntranceCrossfadeMs = @override.PreToEntranceCrossfadeMs > 0 ? @override.PreToEntranceCrossfadeMs : @base.PreToEntranceCrossfadeMs,
                TinyFadeInMs = @override.TinyFadeInMs > 0 ? @override.TinyFadeInMs : @base.TinyFadeInMs
            };
        }
    }
}
