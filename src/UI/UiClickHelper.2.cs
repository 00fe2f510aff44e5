using WerWirdMillionaer.Infrastructure.Audio;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Kurzer UI-Klick bei Vorschau-/Auswahl-Aktionen (im Gegensatz zu dauerhaften UI-Sounds).
    /// Wie im klassischen Multi-Screen-UI: <see cref="AudioBusAccessor.Get"/>.PlayClick().
    /// </summary>
    internal static class UiClickHelper
    {
        internal static void TryPlay()
        {
            try
            {
                AudioBusAccessor.Get().PlayClick();
            }
            catch
            {
                // Mixer evtl. nicht initialisiert (z. B. unmittelbar nach Fehler) – UI-Aktion nicht blockieren.
            }
        }
    }
}
