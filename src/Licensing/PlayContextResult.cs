/*
 * Init-only result where Ok leaves the message empty and Fail records a caller-supplied reason.
 */
namespace WerWirdMillionaer.Licensing;

public sealed class PlayContextResult
{
    public bool Success { get; init; }

    /// <summary>
    /// Defaults to empty so Ok results never carry a null message.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    public static PlayContextResult Ok() => new() { Success = true };

    public static PlayContextResult Fail(string message) => new() { Success = false, Message = message };
}
