namespace WerWirdMillionaer.Presentation
{
    /// <summary>
    /// Abstraktion fuer die nicht konkret bekannte Werbepausen-Anzeige einer Bildschirmrolle.
    /// </summary>
    public interface IAdBreakHintView
    {
        void ShowAdBreakHint(string text);
        void HideAdBreakHint();
    }
}
