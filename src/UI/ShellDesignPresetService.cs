/*
 * Loads a named design preset from the server, applies its theme tokens and shell assets, and
 * caches the result per preset key. ApplyForDesignPresetAsync checks the in-memory cache first,
 * then calls TryLoadPresetAsync, which fetches the preset, parses it with TryParseResponse, caches
 * it and applies it. When loading fails, it falls back to the tokens in the client bootstrap, but
 * only if they belong to the same preset. Every theme change goes through the WPF dispatcher,
 * because the HTTP continuations may run off the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    internal static partial class ShellDesignPresetService
    {
        /// <summary>
        /// A request that takes longer than 15 seconds is cancelled; the resulting exception is
        /// caught in TryLoadPresetAsync and counts as a failed load.
        /// </summary>
        private const int AttemptTimeoutSeconds = 15;
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(AttemptTimeoutSeconds) };
        /// <summary>
        /// Keys are trimmed preset names compared without regard to case, so "Classic" and
        /// "classic" share one entry. Values hold the preset name the server returned plus its
        /// tokens, but not the shell assets. Nothing here removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string Preset, Dictionary<string, string> Tokens)> Cache =
            new ConcurrentDictionary<string, (string, Dictionary<string, string>)>(StringComparer.OrdinalIgnoreCase);

        internal static async Task ApplyForDesignPresetAsync(string designPreset)
        {
            // A null, empty or blank name does nothing, and no fallback is tried either.
            if (string.IsNullOrWhiteSpace(designPreset)) return;
            string presetKey = designPreset.Trim();
            // On a cache hit the stored theme is applied again and shell assets are reloaded by
            // the requested key, with no network request.
            if (Cache.TryGetValue(presetKey, out var cached))
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    GameThemeContext.Apply(cached.Preset, cached.Tokens)).Task.ConfigureAwait(true);
                await ShellAssetLoader.ReloadForPresetAsync(presetKey).ConfigureAwait(true);
                return;
            }

            bool loaded = await TryLoadPresetAsync(presetKey).ConfigureAwait(true);
            if (!loaded)
            {
                // Bootstrap tokens are used only when they exist, are non-empty and are tagged
                // with the same preset, ignoring case. For example, a request for "dark" with
                // bootstrap preset "Dark" applies them, while a request for "light" applies
                // nothing. Fallback tokens are not cached, so the next call tries the server
                // again.
                ClientBootstrap? bootstrap = ClientBootstrapContext.Current;
                Dictionary<string, string>? fallbackTokens = bootstrap?.DesignTokens;
                if (fallbackTokens != null && fallbackTokens.Count > 0
                    && string.Equals(bootstrap!.DesignPreset, presetKey, StringComparison.OrdinalIgnoreCase))
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                        GameThemeContext.Apply(bootstrap.DesignPreset, bootstrap.DesignTokens)).Task.ConfigureAwait(true);
                }
            }
        }

        private static async Task<bool> TryLoadPresetAsync(string presetKey)
        {
            try
            {
                // Escaping keeps the name a single query value; for example, "a b&c" becomes
                // "a%20b%26c".
                string url = ApiEndpoints.Combine("client_shell.php?preset=" + Uri.EscapeDataString(presetKey));
                using var response = await Http.GetAsync(url).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return false;
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Runs on every successful response body before the body is validated, so it also
                // sees responses that are rejected below.
                ServerOriginJson.Apply(json);
                // Invalid JSON makes JsonDocument.Parse throw; the catch below handles it and
                // returns false.
                if (!TryParseResponse(json, out string preset, out Dictionary<string, string> tokens, out Dictionary<string, string> shellAssets))
                    return false;

                // The entry is stored under the request key but holds the server's preset name,
                // which is empty when the response has no design_preset. It is written before the
                // theme and assets are applied, so if either of those throws, this call returns
                // false while later calls still take the cache path.
                Cache[presetKey] = (preset, tokens);
                // After ConfigureAwait(false) the code may be on a pool thread, which is why it
                // hops to the dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    GameThemeContext.Apply(preset, tokens)).Task.ConfigureAwait(true);
                await ShellAssetLoader.TryLoadAndApplyAsync(preset, shellAssets).ConfigureAwait(true);
                return true;
            }
            catch (Exception ex)
            {
                // A failing logger must not turn a failed load into an exception for the caller.
                try
                {
                    Log.Warn("ShellDesignPresetService: preset={0} failed: {1}", presetKey, ex.Message);
                }
                catch { }
                return false;
            }
        }

        private static bool TryParseResponse(
            string json,
            out string preset,
            out Dictionary<string, string> tokens,
            out Dictionary<string, string> shellAssets)
        {
            // All outputs are set first, so callers get non-null values even when the method
            // returns false.
            preset = string.Empty;
            tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            shellAssets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Only the JSON literal true is accepted; the string "true" or the number 1 is
            // rejected.
            if (!root.TryGetProperty("ok", out JsonElement o) || o.ValueKind != JsonValueKind.True)
                return false;
            if (root.TryGetProperty("design_preset", out JsonElement p) && p.ValueKind == JsonValueKind.String)
            {
                string? pv = p.GetString();
                if (!string.IsNullOrWhiteSpace(pv)) preset = pv.Trim();
            }
            // A missing or non-object design_tokens rejects the response, while design_preset and
            // shell_assets are optional.
            if (!root.TryGetProperty("design_tokens", out JsonElement t) || t.ValueKind != JsonValueKind.Object)
                return false;
            // Only non-blank string values are kept, and names that differ only in case overwrite
            // each other. For example, {"a":"x","A":"y","b":5,"c":""} yields a single token, a =
            // y.
            foreach (JsonProperty kv in t.EnumerateObject())
            {
                if (kv.Value.ValueKind == JsonValueKind.String)
                {
                    string? v = kv.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(v))
                        tokens[kv.Name] = v;
                }
            }
            if (root.TryGetProperty("shell_assets", out JsonElement assets) && assets.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty kv in assets.EnumerateObject())
                {
                    if (kv.Value.ValueKind == JsonValueKind.String)
                    {
                        string? v = kv.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(v))
                            shellAssets[kv.Name] = v;
                    }
                }
            }
            // A response with no usable token counts as a failure, for example design_tokens {} or
            // an object with only numbers. That failure sends the caller to the bootstrap
            // fallback.
            return tokens.Count > 0;
        }
    }
}
