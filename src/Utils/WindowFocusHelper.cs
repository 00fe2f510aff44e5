using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace WerWirdMillionaer.Utils;

/// <summary>Fokus der Spielfenster: Nebenfenster ohne Aktivierung, Hauptfenster nach vorn, Taskleiste blinken.</summary>
public static class WindowFocusHelper
{
    [DllImport("user32.dll")]
    private static extern bool FlashWindow(IntPtr hwnd, bool invert);

    /// <summary>Das Fenster zeigt sich, ohne anderen Fenstern den Fokus zu nehmen.</summary>
    public static void EnableNoActivate(Window window) => window.ShowActivated = false;

    /// <summary>Erste Aktivierung eines Spielfensters, sobald es geladen ist.</summary>
    public static void ActivateInitial(Window window)
    {
        if (window.IsLoaded)
            Activate(window);
        else
            window.Loaded += (_, _) => Activate(window);
    }

    public static void Activate(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        window.Focus();
        Keyboard.Focus(window);
    }

    public static void FlashTaskbar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
            FlashWindow(handle, true);
    }
}
