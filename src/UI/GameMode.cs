// Presentation/GameMode.cs – Spiel-Modus


namespace WerWirdMillionaer.UI
{
    /// <summary>Aktueller Spiel-Modus basierend auf Anzahl angemeldeter Spieler.</summary>
    public enum GameMode { SinglePlayer, MultiPlayer, RemoteCandidate }
}
