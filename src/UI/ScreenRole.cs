// Presentation/ScreenRole.cs – Bildschirm-Rolle


namespace WerWirdMillionaer.UI
{
    /// <summary>Rolle des aktuellen Bildschirms (bestimmt welche Elemente angezeigt werden).</summary>
    public enum ScreenRole { Host, Candidate, Audience }
}
