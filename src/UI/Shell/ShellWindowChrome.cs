/*
 * Shared corner radii and close-button sizes for borderless rounded shell windows, plus window
 * helpers. EnableDrag lets a window be moved by pressing on a chosen element. CloseWindow closes a
 * window and, under explicit shutdown mode, ends the application once no windows remain.
 */
using System.Windows;
using System.Windows.Input;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>Shared helpers for borderless, fullscreen-matched shell windows.</summary>
public static class ShellWindowChrome
{
    /// <summary>Matches Windows 11 fullscreen (large window) rounded corner radius in DIPs.</summary>
    public const double ShellCornerRadiusDip = 16;

    /// <summary>Inner clip radius for content inside the rounded chrome border.</summary>
    public const double ShellInnerCornerRadiusDip = ShellCornerRadiusDip - 1;

    public const double CloseButtonSizeDip = 34;
    public const double CloseButtonCornerInsetDip = 12;
    public const double CloseIconLineStartDip = 11;
    public const double CloseIconLineEndDip = 23;
    public const double CloseIconStrokeThicknessDip = 2;

    public static CornerRadius OuterCornerRadius { get; } = new(ShellCornerRadiusDip);
    public static CornerRadius InnerCornerRadius { get; } = new(ShellInnerCornerRadiusDip);
    /// <summary>
    /// CornerRadius order is top-left, top-right, bottom-right, bottom-left, so header bands round
    /// only their top corners (15, 15, 0, 0).
    /// </summary>
    public static CornerRadius HeaderBandCornerRadius { get; } = new(ShellInnerCornerRadiusDip, ShellInnerCornerRadiusDip, 0, 0);
    public static CornerRadius FooterBandCornerRadius { get; } = new(0, 0, ShellInnerCornerRadiusDip, ShellInnerCornerRadiusDip);

    public static void EnableDrag(Window window, UIElement dragHandle)
    {
        EnableRoundedWindow(window);
        dragHandle.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, so the press is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        };
    }

    public static void EnableRoundedWindow(Window window)
    {
    }

    public static void CloseWindow(Window window)
    {
        if (window is null)
        {
            return;
        }

        try
        {
            if (window.IsLoaded)
            {
                window.DialogResult = false;
            }
        }
        catch
        {
            // DialogResult is not settable for non-dialog or not-yet-shown windows.
        }

        window.Close();

        // With OnExplicitShutdown, WPF does not exit when the last window closes, so this shuts
        // down once Close leaves the window list empty.
        if (Application.Current is { ShutdownMode: ShutdownMode.OnExplicitShutdown }
            && Application.Current.Windows.Count == 0)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch
            {
                // Ignore shutdown races during close.
            }
        }
    }

}
