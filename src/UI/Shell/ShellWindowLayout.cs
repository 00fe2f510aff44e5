/*
 * Makes shell windows draggable through a handle and keeps windows that size their height to
 * content in step with that content. Configure passes the window and handle to
 * ShellWindowChrome.EnableDrag and clears Topmost. For height-sizing windows, it also hooks load,
 * first render and content size changes. Every one of these paths ends in
 * RefreshSizeToContentHeight, which queues a Manual-then-restore toggle of SizeToContent on the
 * window's dispatcher. Content size changes pass through a per-window pending set, so a burst of
 * them queues only one refresh at a time.
 */
using System;
using System.Windows;

namespace WerWirdMillionaer.UI.Shell;

public static class ShellWindowLayout
{
    /// <summary>Minimum window height when height is computed from content.</summary>
    public const double MinAutoHeightUpdateDialog = 360;
    public const double MinAutoHeightLoginDialog = 420;
    public const double MinAutoHeightExitDialog = 220;
    public const double MinAutoHeightPrepareDialog = 280;
    public const double MinAutoHeightHubDialog = 580;
    public const double MinAutoHeightCountryDialog = 520;

    /// <summary>Upper bound for long scrollable bodies (update notes, etc.).</summary>
    public const double MaxShellScrollBodyHeight = 420;

    /// <summary>
    /// Both arguments are required and a null throws ArgumentNullException; windows in Manual or
    /// Width mode get only the drag and Topmost setup.
    /// </summary>
    public static void Configure(Window window, UIElement dragHandle)
    {
        if (window is null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        if (dragHandle is null)
        {
            throw new ArgumentNullException(nameof(dragHandle));
        }

        ShellWindowChrome.EnableDrag(window, dragHandle);
        window.Topmost = false;

        // The mode is read once here, so a window switched to Height or WidthAndHeight later never
        // gets the refresh hooks.
        if (!UsesAutoHeight(window))
        {
            return;
        }

        // The handlers capture the window and stay attached for its lifetime; Loaded and
        // ContentRendered each trigger a refresh.
        window.Loaded += (_, _) => RefreshSizeToContentHeight(window);
        window.ContentRendered += (_, _) => RefreshSizeToContentHeight(window);

        // Only the content present at this call is watched; content set later is not.
        if (window.Content is FrameworkElement content)
        {
            content.SizeChanged += (_, _) => ScheduleRefreshSizeToContentHeight(window);
        }
    }

    /// <summary>
    /// Null windows and windows not sizing their height are ignored; the mode is checked again
    /// inside the queued callback because it can change before that runs.
    /// </summary>
    public static void RefreshSizeToContentHeight(Window? window)
    {
        if (window is null || window.SizeToContent is SizeToContent.Manual or SizeToContent.Width)
        {
            return;
        }

        _ = window.Dispatcher.BeginInvoke(new Action(() =>
        {
            SizeToContent mode = window.SizeToContent;
            if (mode is SizeToContent.Manual or SizeToContent.Width)
            {
                return;
            }

            // Dropping to Manual, forcing a layout pass, then restoring the saved Height or
            // WidthAndHeight mode makes the window size itself again to the freshly measured
            // content.
            window.SizeToContent = SizeToContent.Manual;
            window.UpdateLayout();
            window.SizeToContent = mode;
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static bool UsesAutoHeight(Window window)
    {
        return window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight;
    }

    /// <summary>
    /// Holds each window that has a Background-priority refresh still pending; entries leave only
    /// when their callback runs.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<Window> ScheduledRefresh = new();

    private static void ScheduleRefreshSizeToContentHeight(Window window)
    {
        // Add returns false while a refresh is pending, so five SizeChanged events before the
        // dispatcher reaches Background priority yield one refresh.
        if (!ScheduledRefresh.Add(window))
        {
            return;
        }

        _ = window.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Removed before refreshing, so any later size change can schedule a new pass.
            ScheduledRefresh.Remove(window);
            RefreshSizeToContentHeight(window);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
}
