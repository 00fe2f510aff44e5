namespace WerWirdMillionaer.Domain.Lifelines;

public sealed class FiftyFiftyResult
{
    /// <summary>Antwort-Indizes (0..3): diese werden in der UI ausgegraut.</summary>
    public int[] DisabledAnswerIndices { get; }

    public FiftyFiftyResult(int[] disabledAnswerIndices)
    {
        DisabledAnswerIndices = disabledAnswerIndices ?? Array.Empty<int>();
    }
}
