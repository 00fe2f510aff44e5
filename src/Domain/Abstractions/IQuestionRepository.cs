namespace WerWirdMillionaer.Domain.Abstractions;

public interface IQuestionRepository
{
    /// <summary>
    /// Liefert die nächste Frage der laufenden Session.
    /// </summary>
    Task<NextQuestionResponse> GetNextAsync(
        int sessionId,
        string? variantKey = null
    );
}
