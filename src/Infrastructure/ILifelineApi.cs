using System.Threading.Tasks;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>
/// Lifeline-API Schnittstelle für HostControl.
/// Implementierungen können unterschiedliche Backends nutzen.
/// </summary>
public interface ILifelineApi
{
    /// <summary>
    /// Liest den aktuellen Live-Kandidaten.
    /// </summary>
    Task<ContestantInfo> ContestantCurrentAsync();

    /// <summary>
    /// Sucht Kandidaten, optional nach Name.
    /// </summary>
    Task<ContestantInfo> ContestantByNameAsync(string name);

    /// <summary>
    /// Löst den aktiven Kandidaten auf: zuerst Live (current), sonst Name.
    /// </summary>
    Task<ContestantInfo> ResolveContestantAsync(string preferredName = null);

    /// <summary>
    /// Meldet beim Spielende einen sauberen Abschluss isoliert (isocontestant/current).
    /// </summary>
    Task ClearContestantCurrentAsync();

    /// <summary>
    /// Reicht den gemeinsamen gameState-Server-Body an den lokalen Lifeline-Webserver durch.
    /// </summary>
    Task<CurrentGameStateEnvelope> GetCurrentGameStateAsync(int sessionId);

    /// <summary>
    /// Liest eine gemeinsame Moderatorennachricht. sessionId hat Vorrang; ohne sessionId wird die Lizenz-Live-Session verwendet.
    /// </summary>
    Task<ModeratorNoteEnvelope> GetModeratorNoteAsync(int sessionId = 0, string licenseSerial = null);

    /// <summary>
    /// Sendet eine Antwort auf die aktuelle Empfehlung zurueck an den laufenden Lifeline-Host.
    /// Der confirmed_hint_updated_at-Fingerprint stellt sicher, dass nur die zuletzt gezeigte Empfehlung beantwortet wird.
    /// </summary>
    Task<ModeratorReplyResult> SendModeratorReplyAsync(int sessionId, string text, string hintUpdatedAt = null);

    /// <summary>Startet den Publikumsjoker-Ablauf für die Frage.</summary>
    Task<AudienceFlowState> AudienceFlowStartAsync(int sessionId, int questionId);

    /// <summary>Schaltet den Publikumsjoker-Ablauf eine Phase weiter.</summary>
    Task<AudienceFlowState> AudienceFlowAdvanceAsync(int sessionId, int questionId);

    /// <summary>Liest den aktuellen Stand des Publikumsjoker-Ablaufs.</summary>
    Task<AudienceFlowState> AudienceFlowGetAsync(int sessionId, int questionId);

    /// <summary>Startet den Telefonjoker-Ablauf für die Frage.</summary>
    Task<PhoneFlowState> PhoneFlowStartAsync(int sessionId, int questionId, int totalLevels);

    /// <summary>Schaltet den Telefonjoker-Ablauf eine Phase weiter.</summary>
    Task<PhoneFlowState> PhoneFlowAdvanceAsync(int sessionId, int questionId, int totalLevels);

    /// <summary>Liest den aktuellen Stand des Telefonjoker-Ablaufs.</summary>
    Task<PhoneFlowState> PhoneFlowGetAsync(int sessionId, int questionId);
}
