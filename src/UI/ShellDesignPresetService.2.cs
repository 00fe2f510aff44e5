using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using WerWirdMillionaer.Utils;
using WerWirdMillionaer.Licensing;

namespace WerWirdMillionaer.UI;

internal static class ShellDesignPresetService
{
    private const int AttemptTimeoutSeconds = 15;

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(AttemptTimeoutSeconds),
    };

    private static readonly ConcurrentDictionary<string, (string Preset, Dictionary<string, string> Tokens)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    internal static string PresetKeyForSoundset(string? soundsetId) =>
        string.Equals(soundsetId, "Austria", StringComparison.OrdinalIgnoreCase)
            ? "Austria"
            : "Germany";

    internal static async Task ApplyForDesignPresetAsync(string? designPreset)
    {
        var presetKey = string.IsNullOrWhiteSpace(designPreset) ? "Germany" : designPreset.Trim();
        if (Cache.TryGetValue(presetKey, out var cached))
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                GameThemeContext.Apply(cached.Preset, cached.Tokens)).Task.ConfigureAwait(true);
            await ShellAssetLoader.ReloadForPresetAsync(presetKey).ConfigureAwait(true);
            return;
        }

        if (await TryLoadPresetAsync(presetKey).ConfigureAwait(true)) return;

        var bootstrap = ClientBootstrapContext.Current;
        var tokens = bootstrap?.DesignTokens;
        if (tokens is not null && tokens.Count > 0
            && string.Equals(bootstrap!.DesignPreset, presetKey, StringComparison.OrdinalIgnoreCase))
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                GameThemeContext.Apply(bootstrap.DesignPreset, bootstrap.DesignTokens)).Task.ConfigureAwait(true);
        }
    }

    internal static async Task ApplyForSoundsetAsync(string? soundsetId)
    {
        var presetKey = PresetKeyForSoundset(soundsetId);
        if (Cache.TryGetValue(presetKey, out var cached))
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                GameThemeContext.Apply(cached.Preset, cached.Tokens)).Task.ConfigureAwait(true);
            await ShellAssetLoader.ReloadForPresetAsync(presetKey).ConfigureAwait(true);
            return;
        }

        if (await TryLoadPresetAsync(presetKey).ConfigureAwait(true)) return;

        var bootstrap = ClientBootstrapContext.Current;
        var tokens = bootstrap?.DesignTokens;
        if (tokens is not null && tokens.Count > 0
            && string.Equals(PresetKeyForSoundset(bootstrap!.ActiveSoundsetId), presetKey, StringComparison.OrdinalIgnoreCase))
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                GameThemeContext.Apply(bootstrap.DesignPreset, bootstrap.DesignTokens)).Task.ConfigureAwait(true);
        }
    }

    private static async Task<bool> TryLoadPresetAsync(string presetKey)
    {
        try
        {
            var url = ApiEndpoints.Combine("client_shell.php?preset=" + Uri.EscapeDataString(presetKey));
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            ServerOriginJson.Apply(json);
            if (!TryParseResponse(json, out var preset, out var tokens, out var shellAssets)) return false;

            Cache[presetKey] = (preset, tokens);

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                GameThemeContext.Apply(preset, tokens)).Task.ConfigureAwait(true);

            await ShellAssetLoader.TryLoadAndApplyAsync(preset, shellAssets).ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            try { Log.Warn("ShellDesignPresetService: preset={0} failed: {1}", presetKey, ex.Message); }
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
        preset = "Germany";
        tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        shellAssets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            return false;

        if (root.TryGetProperty("design_preset", out var presetEl)
            && presetEl.ValueKind == JsonValueKind.String)
        {
            var p = presetEl.GetString();
            if (!string.IsNullOrWhiteSpace(p)) preset = p.Trim();
        }

        if (!root.TryGetProperty("design_tokens", out var tokensEl) || tokensEl.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var prop in tokensEl.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.String) continue;
            var val = prop.Value.GetString();
            if (!string.IsNullOrWhiteSpace(val)) tokens[prop.Name] = val;
        }

        if (root.TryGetProperty("shell_assets", out var assetsEl) && assetsEl.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in assetsEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.String) continue;
                var val = prop.Value.GetString();
                if (!string.IsNullOrWhiteSpace(val)) shellAssets[prop.Name] = val;
            }
        }

        return tokens.Count > 0;
    }
}
