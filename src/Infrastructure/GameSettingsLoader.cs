/*
 * Keeps per-license menu music and applause flags in memory and persists them as JSON, one file
 * per license serial. LoadAsync replaces the in-memory flags from the file for the current
 * LicenseSerial, or with defaults when no file exists. SavePreferencesAsync writes them back to
 * that same path, so LicenseSerial must be set before either call to hit the right file. Only menu
 * music has a setter here; applause is read-only.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure
{
    /// <summary>
    /// Lokale Spieleinstellungen je Lizenz (Menümusik, Applaus), gespeichert als JSON unter
    /// %LocalAppData%\WWM\Settings. Fehlt die Datei, gelten die Vorgaben (alles an).
    /// </summary>
    public static class GameSettingsLoader
    {
        private static readonly string SettingsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WWM", "Settings");

        /// <summary>
        /// Until LoadAsync runs, both flags read true from these defaults.
        /// </summary>
        private static GamePreferences _preferences = new();

        /// <summary>Seriennummer der aktiven Lizenz; leer ohne Lizenz.</summary>
        public static string LicenseSerial { get; set; } = string.Empty;

        public static bool MenuMusicEnabled => _preferences.MenuMusicEnabled;

        public static bool ApplauseEnabled => _preferences.ApplauseEnabled;

        public static void SetMenuMusicEnabled(bool enabled) => _preferences.MenuMusicEnabled = enabled;

        public static async Task LoadAsync()
        {
            var path = PreferencesPath();
            if (!File.Exists(path))
            {
                _preferences = new GamePreferences();
                return;
            }

            var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            // A JSON null literal yields defaults, properties absent from the file keep their true
            // defaults, and malformed JSON throws out of LoadAsync.
            _preferences = JsonSerializer.Deserialize<GamePreferences>(json) ?? new GamePreferences();
        }

        public static async Task SavePreferencesAsync()
        {
            Directory.CreateDirectory(SettingsRoot);
            await File.WriteAllTextAsync(PreferencesPath(), JsonSerializer.Serialize(_preferences)).ConfigureAwait(false);
        }

        private static string PreferencesPath()
        {
            // Only letters and digits survive, so a serial "AB-12 34" maps to AB1234.json, while a
            // blank or all-punctuation serial maps to default.json.
            var serial = string.Concat((LicenseSerial ?? string.Empty).Where(char.IsLetterOrDigit));
            return Path.Combine(SettingsRoot, (serial.Length > 0 ? serial : "default") + ".json");
        }

        private sealed class GamePreferences
        {
            [JsonPropertyName("menu_music_enabled")] public bool MenuMusicEnabled { get; set; } = true;
            [JsonPropertyName("applause_enabled")] public bool ApplauseEnabled { get; set; } = true;
        }
    }
}
