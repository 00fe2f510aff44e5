using System.Windows;
using System.Windows.Controls;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Fenster der Ersteinrichtung. Bleibt es nach der Einrichtung offen, übernimmt der Spielstart es
    /// als Fortschrittsanzeige (<see cref="TakeHandoff"/>); sonst öffnet der Start sein eigenes Fenster.
    /// </summary>
    public sealed class SetupWizardWindow : Window
    {
        private static SetupWizardWindow? _handoff;
        private readonly TextBlock _hint = new() { Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };

        public SetupWizardWindow()
        {
            Content = _hint;
        }

        /// <summary>Gibt das zur Übergabe offene Fenster zurück (höchstens einmal), sonst null.</summary>
        public static SetupWizardWindow? TakeHandoff()
        {
            var window = _handoff;
            _handoff = null;
            return window;
        }

        public void SetProgress(string hint) => _hint.Text = hint;

        public void Release() => Close();
    }
}
