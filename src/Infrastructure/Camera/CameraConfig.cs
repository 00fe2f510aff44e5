/*
 * Plain mutable settings holder that does no validation of its values.
 */
namespace WerWirdMillionaer.Infrastructure.Camera;

public sealed class CameraConfig
{
    /// <summary>
    /// Stays null until a caller assigns a device.
    /// </summary>
    public string? DeviceName { get; set; }
    public bool    Enabled    { get; set; } = true;
}
