/*
 * Shows a title and message to the user as info, warning or error.
 */
namespace WerWirdMillionaer.Presentation.Abstractions;

public interface IUiDialog
{
    void Info(string title, string message);
    void Warn(string title, string message);
    void Error(string title, string message);
}
