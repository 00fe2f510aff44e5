/*
 * Intercepts closing of the registered game windows and routes every close attempt through one
 * shared confirmation dialog. After confirmation it closes all game windows and shuts the
 * application down. Two static flags coordinate this: _exitPromptOpen stops a second dialog while
 * one is showing, and _exitConfirmed (or an update shutdown in progress) lets later Closing events
 * pass without a prompt. Only registered windows get the Closing handler, so RegisterExitOwner and
 * RegisterSatellites must run before closes can be guarded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WerWirdMillionaer.Infrastructure.Settings;
using WerWirdMillionaer.UI;

namespace WerWirdMillionaer
{
    /// <summary>
    /// Bestaetigt das Beenden erst nach Klick auf Abbrechen / Beenden
    /// (Host, Kandidat, Bildschirm).
    /// </summary>
    public static class GameExitGuard
    {
        /// <summary>
        /// Set semantics give each window its Closing handler once, even when it is registered
        /// repeatedly.
        /// </summary>
        private static readonly HashSet<Window> RegisteredWindows = new();
        /// <summary>
        /// Fallback owner for the dialog when a close arrives without a sender window.
        /// </summary>
        private static Window? _exitOwner;
        private static bool _exitConfirmed;
        private static bool _exitPromptOpen;

        /// <summary>
        /// True solange der gemeinsame Beenden-Dialog offen ist.
        /// </summary>
        public static bool IsExitPromptOpen => _exitPromptOpen;

        /// <summary>
        /// Spielfenster werden danach ohne Rueckfrage geschlossen.
        /// </summary>
        public static void AllowExitWithoutPrompt()
        {
            _exitConfirmed = true;
        }

        public static void RegisterExitOwner(Window exitOwner)
        {
            _exitOwner = exitOwner;
            RegisterGameWindow(exitOwner);
        }

        /// <summary>Vollbild-Clients (Kandidat, Bildschirm) ebenfalls am Host-Beenden beteiligen.</summary>
        public static void RegisterSatellites(params Window[] windows)
        {
            foreach (var window in windows)
                RegisterGameWindow(window);
        }

        private static void RegisterGameWindow(Window? window)
        {
            // Add returns false for a window already in the set, which prevents attaching a second
            // handler and prompting twice per close.
            if (window is null || !RegisteredWindows.Add(window))
                return;

            window.Closing += OnGameWindowClosing;
        }

        private static void OnGameWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Host schliesst Kandidat/Audience nach Bestaetigung - nicht erneut zur Rueckfrage aufrufen.
            if (_exitConfirmed || CacheSession.IsUpdateShutdownInProgress)
                return;

            // Closing is always cancelled first. The window only closes later, through
            // CloseAllGameWindowsAndShutdown, once the user confirms.
            e.Cancel = true;
            RequestExit(sender as Window);
        }

        private static void RequestExit(Window? triggerWindow)
        {
            if (_exitPromptOpen || _exitConfirmed || CacheSession.IsUpdateShutdownInProgress)
                return;

            // Owner preference for the dialog: the window being closed, then the registered owner,
            // then the first loaded Host, Contestant or Audience window.
            var owner = triggerWindow ?? _exitOwner ?? ResolveAnyGameWindow();
            if (owner is null)
                return;

            // The flag is reset in finally, so an exception from the dialog cannot leave every
            // later close suppressed.
            _exitPromptOpen = true;
            bool ok;
            try
            {
                ok = ExitConfirmWindow.Show(owner);
            }
            finally
            {
                _exitPromptOpen = false;
            }

            if (!ok)
                return;

            // Set before closing, so any Closing handler still attached returns early instead of
            // prompting again.
            _exitConfirmed = true;
            CloseAllGameWindowsAndShutdown();
        }

        private static void CloseAllGameWindowsAndShutdown()
        {
            foreach (var window in CollectGameWindows())
            {
                try
                {
                    // The handler is detached first so Close cannot re-enter the guard. IsLoaded
                    // skips windows that are already closed or were never shown.
                    window.Closing -= OnGameWindowClosing;
                    if (window.IsLoaded)
                        window.Close();
                }
                catch
                {
                    // Fenster bereits geschlossen.
                }
            }

            // Falls einzelne Fenster nicht in der Registry standen.
            foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
            {
                // ToList takes a snapshot before any window closes. This pass also reaches Host,
                // Contestant or Audience instances missing from AppWindows and the owner field.
                if (!IsGameWindow(window))
                    continue;
                try
                {
                    window.Closing -= OnGameWindowClosing;
                    if (window.IsLoaded)
                        window.Close();
                }
                catch
                {
                    // ignorieren
                }
            }

            try
            {
                Application.Current.Shutdown();
            }
            catch
            {
                // Anwendung bereits im Shutdown.
            }
        }

        /// <summary>
        /// Yields the loaded AppWindows entries and then the loaded exit owner, each only once.
        /// </summary>
        private static IEnumerable<Window> CollectGameWindows()
        {
            var seen = new HashSet<Window>();
            foreach (var window in GetOpenGameWindows())
            {
                if (seen.Add(window))
                    yield return window;
            }

            if (_exitOwner is not null && _exitOwner.IsLoaded && seen.Add(_exitOwner))
                yield return _exitOwner;
        }

        /// <summary>
        /// Returns the first loaded game window. If none is loaded, it returns the exit owner even
        /// when that window is not loaded.
        /// </summary>
        private static Window? ResolveAnyGameWindow()
        {
            foreach (var window in GetOpenGameWindows())
                return window;
            return _exitOwner;
        }

        private static IEnumerable<Window> GetOpenGameWindows()
        {
            if (AppWindows.Host is { } host && host.IsLoaded)
                yield return host;
            if (AppWindows.Contestant is { } contestant && contestant.IsLoaded)
                yield return contestant;
            if (AppWindows.Audience is { } audience && audience.IsLoaded)
                yield return audience;
        }

        private static bool IsGameWindow(Window window)
            => window is Host or Contestant or Audience;
    }
}
