/*
 * Picks the WASAPI render endpoint for playback. LoadPreferences sets a case-insensitive
 * name-substring filter, taken from the WWM_AUDIO_DEVICE environment variable or else from
 * config/sound_config.json. GetRenderDevice uses that filter to return the first active render
 * device whose friendly name contains it, and falls back to the default multimedia endpoint
 * otherwise. Both methods share two pieces of static state: the filter and the name of the last
 * chosen device.
 */
using System.Text.Json;
using NAudio.CoreAudioApi;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Wählt das MMDevice für WasapiOut (Filter nach Gerätenamen statt Windows-Default).
/// </summary>
internal static class AudioOutputSelector
{
    /// <summary>
    /// Stays null until LoadPreferences finds a non-blank value, which is stored trimmed.
    /// </summary>
    private static string? _deviceNameFilter;

    /// <summary>Aktuell genutzter Ausgabename-Filter aus Env/sound_config.json.</summary>
    public static string? DeviceNameFilter => _deviceNameFilter;

    /// <summary>Letztes von GetRenderDevice gewähltes Gerät (Diagnose).</summary>
    public static string? SelectedDeviceName => _selectedDeviceName;

    /// <summary>
    /// Overwritten by every GetRenderDevice call, with either the matched name or the default
    /// endpoint's name.
    /// </summary>
    private static string? _selectedDeviceName;

    /// <summary>
    /// Einmalig beim Audio-Init: Umgebung WWM_AUDIO_DEVICE vor sound_config.json.
    /// </summary>
    public static void LoadPreferences()
    {
        string? env = Environment.GetEnvironmentVariable("WWM_AUDIO_DEVICE");
        // A non-blank environment value wins, and the config file is then not read at all; a
        // whitespace-only value counts as unset.
        if (!string.IsNullOrWhiteSpace(env))
        {
            _deviceNameFilter = env.Trim();
            // Logging is wrapped so that a failure inside the logger can never abort device
            // selection.
            try { Log.AudioInfo("Audio output filter from env WWM_AUDIO_DEVICE: {0}", _deviceNameFilter); } catch { }
            return;
        }

        try
        {
            // Resolved against the application base directory, not the working directory; a
            // missing file leaves the filter unchanged.
            string cfgPath = Path.Combine(AppContext.BaseDirectory, "config", "sound_config.json");
            if (!File.Exists(cfgPath))
                return;

            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
            // Expected shape is {"audio": {"outputDeviceNameContains": "..."}}; a missing section
            // or property leaves the filter as it was.
            if (!doc.RootElement.TryGetProperty("audio", out JsonElement audio))
                return;

            if (audio.TryGetProperty("outputDeviceNameContains", out JsonElement prop))
            {
                // A non-string JSON value makes GetString throw, which lands in the warning branch
                // below.
                string? name = prop.GetString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _deviceNameFilter = name.Trim();
                    try
                    {
                        Log.AudioInfo("Audio output filter from sound_config.json: {0}", _deviceNameFilter);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Parse or IO failures only log a warning and keep the previous filter, so
            // GetRenderDevice then uses the default endpoint.
            try
            {
                Log.AudioWarn("Audio output config read failed: {0}", ex.Message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Caller must <see cref="MMDevice.Dispose"/> when done.
    /// </summary>
    public static MMDevice GetRenderDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Without a filter, enumeration is skipped entirely.
        if (!string.IsNullOrWhiteSpace(_deviceNameFilter))
        {
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            try
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    using MMDevice d = devices[i];
                    // The first match in enumeration order wins; for example, the filter "usb"
                    // matches "Speakers (USB Audio)".
                    if (d.FriendlyName.Contains(_deviceNameFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        _selectedDeviceName = d.FriendlyName;
                        try
                        {
                            Log.AudioInfo("Audio output selected: {0}", _selectedDeviceName);
                        }
                        catch
                        {
                        }

                        // The device is reopened by ID because every enumerated device, including
                        // d, is disposed before returning; the caller owns the returned instance.
                        return enumerator.GetDevice(d.ID!);
                    }
                }

                try
                {
                    Log.AudioWarn("Audio output filter '{0}' matched no device — using Windows default", _deviceNameFilter);
                }
                catch
                {
                }
            }
            finally
            {
                // Releases all enumerated devices whether or not a match was returned.
                for (int i = 0; i < devices.Count; i++)
                    devices[i].Dispose();
            }
        }

        // Also reached when the filter matched nothing.
        var def = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        _selectedDeviceName = def.FriendlyName;
        return def;
    }
}
