/*
 * Immutable result of VLifeline.Apply: the lifeline code, whether it was accepted, answer letters
 * to disable, a reveal increment, an optional message and an optional suggested letter. Rejected
 * builds a refused effect with nothing to disable, no increment and no suggestion.
 */
namespace WerWirdMillionaer.Domain.Lifelines;

public sealed class VLifelineEffect
{
    public string LifelineCode { get; }
    public bool Accepted { get; }

    public IReadOnlyList<char> DisableAnswers { get; }

    public int RevealIncrement { get; }

    public string? Message { get; }

    /// <summary>Vorgeschlagener Buchstabe z. B. von „Das Publikum“.</summary>
    public char? SuggestedAnswer { get; }

    public VLifelineEffect(string lifelineCode, bool accepted, IReadOnlyList<char> disableAnswers, int revealIncrement, string? message, char? suggestedAnswer)
    {
        LifelineCode = lifelineCode;
        Accepted = accepted;
        DisableAnswers = disableAnswers;
        RevealIncrement = revealIncrement;
        Message = message;
        SuggestedAnswer = suggestedAnswer;
    }

    public static VLifelineEffect Rejected(string code, string? msg = null) =>
        new VLifelineEffect(code, false, Array.Empty<char>(), 0, msg, null);
}
