/*
 * Drives one progress animation through whichever window is available. If the setup wizard hands
 * itself off, that window is reused; otherwise a new prepare window is shown. Call Begin, then
 * SetProgress any number of times, then Close.
 */
using System.Windows;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Fortschritt vom Moderator-Setup-Fenster und vom Host-Spielstart (eine einzige Animation).
    /// </summary>
    internal sealed class GameStartProgress
    {
        private readonly SetupWizardWindow? _setup;
        private readonly LaunchPrepareWindow? _prepare;

        private GameStartProgress(SetupWizardWindow? setup, LaunchPrepareWindow? prepare)
        {
            _setup = setup;
            _prepare = prepare;
        }

        public static GameStartProgress Begin()
        {
            // Exactly one of the two fields is set, depending on whether a handoff window exists.
            var setup = SetupWizardWindow.TakeHandoff();
            if (setup != null)
            {
                setup.Activate();
                return new GameStartProgress(setup, null);
            }

            var prepare = LaunchPrepareWindow.ForGameStart();
            prepare.Show();
            prepare.Activate();
            return new GameStartProgress(null, prepare);
        }

        public void SetProgress(double percent, string hint)
        {
            // The setup window receives only the hint; the percentage reaches the prepare window
            // alone.
            _setup?.SetProgress(hint);
            _prepare?.SetProgress(percent, hint);
        }

        public void Close()
        {
            // Each close is wrapped separately, so an exception from one does not stop the other
            // or reach the caller.
            try { _setup?.Release(); } catch { }
            try { _prepare?.Close(); } catch { }
        }
    }
}
