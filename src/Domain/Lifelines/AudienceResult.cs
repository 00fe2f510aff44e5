/*
 * Holds the immutable outcome of an audience vote: percentages per answer, voter count and
 * capacity, plus an optional suggested letter and whether the majority matched the correct answer.
 * The three-value constructor leaves the suggestion empty and the flag false, and a null
 * percentage array becomes an empty one.
 */
namespace WerWirdMillionaer.Domain.Lifelines;

public sealed class AudienceResult
{
    public int[] Percents { get; }
    public int TotalVoters { get; }
    public int TotalCapacity { get; }

    /// <summary>Empfohlener Buchstabe (A–D).</summary>
    public char? SuggestedLetter { get; }

    /// <summary>Der Stimmenmehrheits-Buchstabe entspricht der korrekten Antwort.</summary>
    public bool MajorityIsCorrect { get; }

    public AudienceResult(int[] percents, int totalVoters, int totalCapacity)
        : this(percents, totalVoters, totalCapacity, null, false)
    {
    }

    public AudienceResult(
        int[] percents,
        int totalVoters,
        int totalCapacity,
        char? suggestedLetter,
        bool majorityIsCorrect)
    {
        Percents = percents ?? Array.Empty<int>();
        TotalVoters = totalVoters;
        TotalCapacity = totalCapacity;
        SuggestedLetter = suggestedLetter;
        MajorityIsCorrect = majorityIsCorrect;
    }
}
