/*
 * Holds the German tutorial texts for the practice game's host overlay, one per stage. Most of
 * them name the host key that leads to the next stage, in the order I, W, G, Q, then Enter. This
 * matches the keys handled by KeyBindingConfig.HandleHostKey.
 */
namespace WerWirdMillionaer.Utils;

/// <summary>Texte der Tutorial-Tipps im Host-Overlay, passend zu den Host-Tasten (siehe <see cref="KeyBindingConfig"/>).</summary>
public static class TutorialHintCatalog
{
    public const string WelcomeText = "Willkommen zum Übungsspiel. Drücke I, um das Intro zu starten.";
    public const string IntroText = "Das Intro läuft. Warte, bis die Musik in die Vorbereitung übergeht.";
    public const string PreText = "Drücke W für den Auftritt des Moderators.";
    public const string EntranceText = "Der Moderator tritt auf. Drücke G, um den Kandidaten auf den Stuhl zu bitten.";
    public const string HotseatText = "Der Kandidat sitzt. Drücke Q, um die Regeln zu erklären.";
    public const string RulesText = "Die Regeln laufen. Mit Enter geht es zur ersten Frage.";
    /// <summary>
    /// F1–F4 stand for the first four lifeline slots, which HandleHostKey maps through the
    /// presenter's lifeline codes.
    /// </summary>
    public const string GameStartedText = "Das Spiel läuft. Enter deckt Frage und Antworten auf, F1–F4 setzen die Joker ein.";
    /// <summary>
    /// S is the key that HandleHostKey sends as the "stop" intent.
    /// </summary>
    public const string CandidateStopText = "Der Kandidat möchte aufhören. Mit S nimmt er den erspielten Betrag mit.";
    public const string ClosingText = "Die Sendung endet. Mit Enter geht es weiter.";
    public const string QuestionRevealText = "Neue Frage: Enter deckt die Antworten nacheinander auf.";
    public const string GameAnswerSelectedText = "Antwort eingeloggt. Enter löst auf.";
    public const string AnswerCorrectText = "Mit Enter geht es zur nächsten Frage.";
}
