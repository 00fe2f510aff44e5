/*
 * Builds the effective SoundConfig from JSON files in the config folder under the application base
 * directory. The base sound_config.json is read first, then an optional per-variant
 * sound_config.{key}.json is merged over it. The variant key comes from the first source that
 * yields a non-blank value: the session context, then the game presenter, then the backend's
 * active variant. Every failure on the way degrades to defaults or to skipping the override
 * instead of throwing. That covers missing files, bad JSON and failed lookups.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Infrastructure.Audio
{
    public static class SoundConfigLoader
    {
        private static readonly JsonSerializerOptions _opt = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        // Variante: fehlende Felder bleiben leer/0, damit im Merge die Basis-Datei gewinnt
        private static readonly JsonSerializerOptions _variantOpt = new JsonSerializerOptions(_opt)
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    ti =>
                    {
                        // CreateObject is swapped for the root and both nested blocks, so
                        // deserialization starts from BlankHost and BlankUi instead of the
                        // default-filled constructors. Questions keeps its normal constructor, and
                        // Merge skips its default empty BedByLevel anyway.
                        if (ti.Type == typeof(SoundConfig)) ti.CreateObject = () => new SoundConfig { Host = BlankHost(), Ui = BlankUi() };
                        if (ti.Type == typeof(SoundConfig.HostSequenceConfig)) ti.CreateObject = BlankHost;
                        if (ti.Type == typeof(SoundConfig.UiSfxConfig)) ti.CreateObject = BlankUi;
                    }
                }
            }
        };

        private static SoundConfig.HostSequenceConfig BlankHost() => new SoundConfig.HostSequenceConfig
        {
            IntroKey = "", PreKey = "", EntranceKey = "", AudienceApplauseKey = "",
            IntroDurationSeconds = 0, IntroToPreCrossfadeMs = 0, PreToEntranceCrossfadeMs = 0, TinyFadeInMs = 0, AudienceApplauseDelayMs = 0, PreEntranceAutoTriggerMs = 0
        };

        private static SoundConfig.UiSfxConfig BlankUi() => new SoundConfig.UiSfxConfig { HotseatIntroKey = "", LightsDownKey = "" };

        public static async Task<SoundConfig> LoadAsync()
        {
            var baseDir = AppContext.BaseDirectory;
            var configDir = Path.Combine(baseDir, "config");

            var defaultPath = Path.Combine(configDir, "sound_config.json");
            var defaults = await TryLoadAsync(defaultPath).ConfigureAwait(false);

            // A missing, empty or unreadable base file leaves the built-in defaults of
            // SoundConfig.
            var cfg = defaults ?? new SoundConfig();

            var variantKey = await TryGetActiveVariantKeyAsync().ConfigureAwait(false);
            // Without a key, or without a readable variant file, the base config is returned
            // unchanged, VariantKey included.
            if (!string.IsNullOrWhiteSpace(variantKey))
            {
                var variantPath = Path.Combine(configDir, $"sound_config.{variantKey}.json");
                var overrideCfg = await TryLoadAsync(variantPath, _variantOpt).ConfigureAwait(false);
                if (overrideCfg != null)
                {
                    cfg = Merge(cfg, overrideCfg, variantKey);
                }
            }

            return cfg;
        }

        private static async Task<string?> TryGetActiveVariantKeyAsync()
        {
            // 1) Session-Kontext.
            var sessionKey = SessionVariantContext.TryGetVariantKey();
            // The session key is returned untrimmed, unlike the presenter and backend keys below.
            if (!string.IsNullOrWhiteSpace(sessionKey))
            {
                return sessionKey;
            }

            // 2) GamePresenter, falls bereits verfuegbar.
            try
            {
                // Exceptions from the presenter are swallowed, so the backend query still runs.
                var gate = Utils.GamePresenterAccessor.TryGet();
                var key = gate?.GetActiveVariantKey();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    return key.Trim();
                }
            }
            catch
            {
                // naechste Quelle versuchen
            }

            // 3) Aktive Variante vom Backend abfragen.
            try
            {
                // The repository is disposed after this single query. Any exception yields null,
                // which means no variant override.
                using var repo = new ApiGameVariantRepository();
                var active = await repo.GetActiveAsync().ConfigureAwait(false);
                return active?.Variant?.Key?.Trim();
            }
            catch
            {
                return null;
            }
        }

        private static async Task<SoundConfig?> TryLoadAsync(string path, JsonSerializerOptions? options = null)
        {
            try
            {
                // A missing file, blank content, and any read or parse exception all return null,
                // so callers need only a null check.
                if (!File.Exists(path))
                {
                    return null;
                }

                var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                // Falls back to the base options when none are given. A JSON literal null also
                // deserializes to null.
                return JsonSerializer.Deserialize<SoundConfig>(json, options ?? _opt);
            }
            catch
            {
                return null;
            }
        }

        // Simple merge: override only properties that are set (non-empty / positive)
        private static SoundConfig Merge(SoundConfig baseCfg, SoundConfig overrideCfg, string variantKey)
        {
            // Writes into baseCfg in place and returns it. The variant key is recorded only here,
            // after an override file was actually read.
            baseCfg.VariantKey = variantKey;

            // Host block
            if (overrideCfg.Host != null)
            {
                if (!string.IsNullOrWhiteSpace(overrideCfg.Host.IntroKey)) baseCfg.Host.IntroKey = overrideCfg.Host.IntroKey;
                if (!string.IsNullOrWhiteSpace(overrideCfg.Host.PreKey)) baseCfg.Host.PreKey = overrideCfg.Host.PreKey;
                if (!string.IsNullOrWhiteSpace(overrideCfg.Host.EntranceKey)) baseCfg.Host.EntranceKey = overrideCfg.Host.EntranceKey;

                // Numbers override only when positive, and the same holds for the following
                // timings. E.g. a base of 30 stays 30 when the variant omits the field (blank 0)
                // and becomes 45 when the variant says 45. A variant can never set a value to 0.
                if (overrideCfg.Host.IntroDurationSeconds > 0) baseCfg.Host.IntroDurationSeconds = overrideCfg.Host.IntroDurationSeconds;
                if (overrideCfg.Host.IntroToPreCrossfadeMs > 0) baseCfg.Host.IntroToPreCrossfadeMs = overrideCfg.Host.IntroToPreCrossfadeMs;
                if (overrideCfg.Host.PreToEntranceCrossfadeMs > 0) baseCfg.Host.PreToEntranceCrossfadeMs = overrideCfg.Host.PreToEntranceCrossfadeMs;
                if (overrideCfg.Host.TinyFadeInMs > 0) baseCfg.Host.TinyFadeInMs = overrideCfg.Host.TinyFadeInMs;

                if (!string.IsNullOrWhiteSpace(overrideCfg.Host.AudienceApplauseKey)) baseCfg.Host.AudienceApplauseKey = overrideCfg.Host.AudienceApplauseKey;
                if (overrideCfg.Host.AudienceApplauseDelayMs > 0) baseCfg.Host.AudienceApplauseDelayMs = overrideCfg.Host.AudienceApplauseDelayMs;
                if (overrideCfg.Host.PreEntranceAutoTriggerMs > 0) baseCfg.Host.PreEntranceAutoTriggerMs = overrideCfg.Host.PreEntranceAutoTriggerMs;
            }

            // UI
            if (overrideCfg.Ui != null)
            {
                if (!string.IsNullOrWhiteSpace(overrideCfg.Ui.HotseatIntroKey)) baseCfg.Ui.HotseatIntroKey = overrideCfg.Ui.HotseatIntroKey;
                if (!string.IsNullOrWhiteSpace(overrideCfg.Ui.LightsDownKey)) baseCfg.Ui.LightsDownKey = overrideCfg.Ui.LightsDownKey;
            }

            // Questions
            if (overrideCfg.Questions != null)
            {
                // A non-empty map replaces the base map as a whole, not per level: base levels 1
                // to 3 with an override for level 5 leave only level 5. All other question
                // settings come from the base.
                if (overrideCfg.Questions.BedByLevel != null && overrideCfg.Questions.BedByLevel.Count > 0)
                {
                    baseCfg.Questions.BedByLevel = overrideCfg.Questions.BedByLevel;
                }
            }

            return baseCfg;
        }
    }
}
