// UI/StageLayoutConstants.cs – zentrale Layout-Konstanten für alle Screens


namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Einheitlicher Bezugs-Maßstab für den autom. Skalierungstransformator (Viewbox)
    /// in allen Rollen-Views (Host, Kandidat, Zuschauer). 1920×1080 ist das Design-Maximum.
    /// </summary>
    public static class StageLayoutConstants
    {
        /// <summary>Logische Bezugsbreite für die Viewbox (1920px = Reference Design).</summary>
        public const double ReferenceWidth  = 1920.0;
        /// <summary>Logische Bezugshöhe für die Viewbox (1080px = Reference Design).</summary>
        public const double ReferenceHeight = 1080.0;
    }
}
