/*
 * Holds the immutable result of a phone lifeline: an optional suggested letter, whether the caller
 * is unsure, and the message text.
 */
namespace WerWirdMillionaer.Domain.Lifelines;

public sealed class PhoneResult
{
    public char? SuggestedLetter { get; }
    public bool IsUnsure { get; }
    public string Message { get; }

    public PhoneResult(char? suggestedLetter, bool isUnsure, string message)
    {
        SuggestedLetter = suggestedLetter;
        IsUnsure = isUnsure;
        Message = message;
    }
}
