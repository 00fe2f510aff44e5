/*
 * Applies the design preset tied to a soundset: a cached preset has its theme tokens applied on
 * the UI dispatcher and its shell assets reloaded. Otherwise the preset is loaded, and if that
 * fails the bootstrap tokens are used when they belong to the same preset.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using WerWirdMillionaer.Utils;
using WerWirdMillionaer.Licensing;

namespace WerWirdMillionaer.UI;

internal static partial class ShellDesignPresetService
{
    /// <summary>
    /// Only "Austria", in any letter case, maps to the Austria preset; null, blank and every other
    /// id map to "Germany".
    /// </summary>
    internal static string PresetKeyForSoundset(string? soundsetId) =>
        string.Equals(soundsetId, "Austria", StringComparison.OrdinalIgnoreCase)
            ? "Austria"
            : "Germany";

    internal static async Task ApplyForSoundsetAsync(string? soundsetId)
    {
        var presetKey = PresetKeyForSoundset(soundsetId);
        if (Cache.TryGetValue(presetKey, out var cached))
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                GameThemeContext.Apply(cached.Preset, cached.Tokens)).Task.ConfigureAwait(true);
            // The bool result is not checked, so a failed asset reload leaves the theme applied
            // and the method returns normally.
            await ShellAssetLoader.ReloadForPresetAsync(presetKey).ConfigureAwait(true);
            return;
        }

        if (await TryLoadPresetAsync(presetKey).ConfigureAwait(true)) return;

        var bootstrap = ClientBootstrapContext.Current;
        var tokens = bootstrap?.DesignTokens;
        // Bootstrap tokens are used only when present and when the bootstrap's active soundset
        // resolves to the same preset key.
        if (tokens is not null && tokens.Count > 0
            && string.Equals(PresetKeyForSoundset(bootstrap!.ActiveSoundsetId), presetKey, StringComparison.OrdinalIgnoreCase))
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                GameThemeContext.Apply(bootstrap.DesignPreset, bootstrap.DesignTokens)).Task.ConfigureAwait(true);
        }
    }
}
