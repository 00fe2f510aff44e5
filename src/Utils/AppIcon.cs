/*
 * Holds one decoded window icon and assigns it to the application's windows. ApplyFromBytes
 * decodes the bytes on the UI thread, caches the frozen frame and pushes it to every open window.
 * RegisterForAllWindows adds a class-wide Loaded handler, so windows created later also receive
 * the cached icon. Until bytes have been applied the cache is null and windows keep their own
 * icon. Icon assignments are marshalled to the owning dispatcher.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WerWirdMillionaer.Utils
{
    /// <summary>
    /// Statisches Icon fuer alle Spiel-Fenster (Moderator, Bildschirm, Live-TV).
    /// Quelle: uebergebene Icon-Bytes.
    /// </summary>
    internal static class AppIcon
    {
        /// <summary>
        /// Written only by DecodeAndApply after a successful decode, so a corrupt payload keeps the
        /// previous icon.
        /// </summary>
        private static ImageSource? _cached;

        public static ImageSource? Get() => _cached;

        /// <summary>
        /// Dekodiert die ICO bzw. das Bitmap und wendet es auf alle offenen Fenster an.
        /// </summary>
        public static void ApplyFromBytes(byte[] bytes)
        {
            if (bytes is null || bytes.Length == 0)
                return;

            RunOnUiThread(() => DecodeAndApply(bytes));
        }

        /// <summary>Aktuelles Icon auf alle bestehenden Spielfenster anwenden.</summary>
        public static void RefreshAllWindows()
        {
            RunOnUiThread(RefreshAllWindowsCore);
        }

        /// <summary>Wendet das Icon auf ein Fenster an (Load/Activated).</summary>
        public static void ApplyTo(Window window)
        {
            if (window is null)
                return;

            RunOnWindowThread(window, () =>
            {
                if (_cached != null)
                    window.Icon = _cached;
            });
        }

        /// <summary>Einmalig beim App-Start: jedes spaeter geoeffnete Fenster erhaelt das Icon.</summary>
        public static void RegisterForAllWindows()
        {
            // Passing true for handledEventsToo makes the handler run even when another handler
            // has already marked Loaded as handled.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded),
                true);
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window)
                ApplyTo(window);
        }

        private static void DecodeAndApply(byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                // OnLoad reads the whole stream during creation. This is required because the
                // using declaration disposes the stream when the method leaves.
                var frame = BitmapFrame.Create(
                    ms,
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad);

                // A frozen frame can be read from any thread, so windows on different dispatchers
                // can share it.
                if (frame.CanFreeze)
                    frame.Freeze();

                _cached = frame;
                RefreshAllWindowsCore();
            }
            catch
            {
                // kaputte Icon-Datei -> bestehendes Icon behalten
            }
        }

        private static void RefreshAllWindowsCore()
        {
            var app = Application.Current;
            if (app is null || _cached is null)
                return;

            foreach (Window window in app.Windows)
            {
                if (window is null)
                    continue;
                window.Icon = _cached;
            }
        }

        /// <summary>
        /// WPF-Icon-Zuweisung nur vom UI-Thread: Thread-Marshalling folgt hier.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            // Without an Application or dispatcher, the action is dropped rather than queued.
            if (dispatcher is null)
                return;

            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            // Invoke blocks the calling thread until the UI thread has run the action.
            dispatcher.Invoke(action);
        }

        private static void RunOnWindowThread(Window window, Action action)
        {
            // Uses the window's own dispatcher, which can differ from the application dispatcher
            // for windows created on other threads.
            var dispatcher = window.Dispatcher;
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        private static ImageSource? LoadFromExecutable()
        {
            try
            {
                var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                    return null;

                using var icon = Icon.ExtractAssociatedIcon(exe);
                if (icon is null)
                    return null;

                return Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            catch
            {
                return null;
            }
        }

    }
}
