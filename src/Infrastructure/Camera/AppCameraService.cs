// Stand-in for the camera device: no capture library is served here (AForge.Video is a stand-in too),
// so no frames are delivered. It keeps the capture wish and reports state changes the way the audience
// screen expects, and reads whether a camera is configured from CameraConfigLoader.
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WerWirdMillionaer.Infrastructure.Camera;

public static class AppCameraService
{
    private static Dispatcher? _dispatcher;
    private static bool _captureDesired;

    public static event Action<BitmapSource>? FrameReady;
    public static event Action? StateChanged;

    /// <summary>Eine Kamera ist eingerichtet (Gerät gewählt und eingeschaltet).</summary>
    public static bool IsEnabled
    {
        get
        {
            var config = CameraConfigLoader.Load();
            return config.Enabled && !string.IsNullOrWhiteSpace(config.DeviceName);
        }
    }

    /// <summary>Ohne Aufnahmegerät läuft keine Aufnahme.</summary>
    public static bool IsRunning => false;

    public static void RegisterDispatcher(Dispatcher dispatcher) => _dispatcher = dispatcher;

    public static void SetCaptureDesired(bool desired)
    {
        if (_captureDesired == desired)
            return;
        _captureDesired = desired;
        RaiseStateChanged();
    }

    public static void Shutdown()
    {
        _captureDesired = false;
        FrameReady = null;
        RaiseStateChanged();
    }

    private static void RaiseStateChanged()
    {
        if (_dispatcher != null && !_dispatcher.CheckAccess())
            _dispatcher.BeginInvoke(() => StateChanged?.Invoke());
        else
            StateChanged?.Invoke();
    }
}
