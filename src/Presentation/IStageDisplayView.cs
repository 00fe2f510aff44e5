namespace WerWirdMillionaer.Presentation
{
    /// <summary>
    /// Erweitert die gemeinsame Spielansicht um die zentrale Werbepausen-Anzeige der Bühnen-App.
    /// </summary>
    public interface IStageDisplayView : IGameView
    {
        void ShowAdBreakCountdown(int secondsRemaining);
        void HideAdBreakCountdown();
    }
}
