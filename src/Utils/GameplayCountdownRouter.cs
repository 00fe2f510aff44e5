using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.UI;

namespace WerWirdMillionaer.Utils
{
    /// <summary>
    /// Leitet den Antwort-Countdown an die passende Ansicht weiter:
    /// Zuschauer-TV oder die uebrigen Spielansichten.
    /// </summary>
    internal static class GameplayCountdownRouter
    {
        public static void Show(IGameView view, int secondsRemaining)
        {
            if (view is Audience audience)
            {
                // Zuschauer-TV zeigt den Countdown in eigener Darstellung.
                audience.ShowAudienceTvCountdown(secondsRemaining);
                return;
            }

            view.ShowPhoneAnswerCountdown(secondsRemaining);
        }

        public static void Hide(IGameView view)
        {
            view.HidePhoneAnswerCountdown();
        }
    }
}
