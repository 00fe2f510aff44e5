/*
 * Immutable outcome of one answer: whether it was correct, and the new level it reports.
 */
namespace WerWirdMillionaer.Domain.Models
{
    public sealed class SubmitAnswerResult
    {
        public bool IsCorrect { get; }
        public int NewLevel { get; }

        public SubmitAnswerResult(bool isCorrect, int newLevel)
        {
            IsCorrect = isCorrect;
            NewLevel = newLevel;
        }
    }
}
