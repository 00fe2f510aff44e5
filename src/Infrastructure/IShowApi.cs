using WerWirdMillionaer.Domain;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Kapselt Server-API für Werbepausen sowie Abschluss-Auszahlungen.</summary>
public interface IShowApi
{
    /// <summary>
    /// Liefert die Werbekonfiguration für eine Werbepause.
    /// </summary>
    Task<AdBreakResult> AdBreakAsync(
        int sessionId,
        int questionId,
        int levelIndex,
        int totalLevels,
        bool isGermanVariant,
        bool isAnswerLocked,
        string? variantKey = null);

    /// <summary>Liefert die Abschluss-Auszahlungen.</summary>
    Task<ClosingPayoutsResponse> GetClosingPayoutsAsync();
}
