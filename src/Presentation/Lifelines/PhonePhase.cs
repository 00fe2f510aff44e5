namespace WerWirdMillionaer.Presentation.Lifelines;

/// <summary>Zustand des Telefonjokers.</summary>
public enum PhonePhase
{
    /// <summary>Kein Anruf aktiv oder bereits beendet.</summary>
    Idle,
    /// <summary>Wählvorgang.</summary>
    Dial,
    /// <summary>Einleitung des Gesprächs.</summary>
    Intro,
    /// <summary>Antwort des Angerufenen.</summary>
    Answer,
    /// <summary>Anruf beendet, Joker verbraucht.</summary>
    Used
}
