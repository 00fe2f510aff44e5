/*
 * Loads per-license camera settings from a JSON file under local application data, with the file
 * name derived from the license serial. A missing file or a JSON null gives a default
 * CameraConfig. The file is read again on every call.
 */
using System.Text.Json;

namespace WerWirdMillionaer.Infrastructure.Camera;

/// <summary>Kamera-Einstellungen je Lizenz aus %LocalAppData%\WWM\Settings\camera_&lt;Seriennummer&gt;.json.</summary>
public static class CameraConfigLoader
{
    /// <summary>Seriennummer der aktiven Lizenz; leer ohne Lizenz.</summary>
    public static string LicenseSerial { get; set; } = string.Empty;

    public static CameraConfig Load()
    {
        // Non-alphanumeric characters are stripped, e.g. "AB-12/34" gives camera_AB1234.json; an
        // empty result uses camera_default.json.
        var serial = string.Concat((LicenseSerial ?? string.Empty).Where(char.IsLetterOrDigit));
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WWM", "Settings", "camera_" + (serial.Length > 0 ? serial : "default") + ".json");
        // Read errors and malformed JSON are not caught here and reach the caller.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<CameraConfig>(File.ReadAllText(path)) ?? new CameraConfig()
            : new CameraConfig();
    }
}
