/*
 * Runs audio work on the WPF UI thread. Each overload executes directly when the caller is already
 * on that thread or no Application exists, and otherwise marshals the call through the dispatcher.
 */
namespace WerWirdMillionaer.Infrastructure.Audio;

/// <summary>
/// Audio COM (WasapiOut, WaveFileReader WPF thread) muss auf dem UI-Thread laufen.
/// </summary>
internal static class AudioThreadGate
{
    public static void Invoke(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Blocks the calling thread until the UI thread has run the action; exceptions from the
        // action propagate back to the caller.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(action);
        else
            action();
    }

    public static T Invoke<T>(Func<T> func)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            return dispatcher.Invoke(func);
        return func();
    }

    public static Task InvokeAsync(Func<Task> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // InvokeAsync yields a Task<Task>; Unwrap makes the returned task complete when the inner
        // async work finishes, not merely when it starts.
        if (dispatcher != null && !dispatcher.CheckAccess())
            return dispatcher.InvokeAsync(action).Task.Unwrap();
        return action();
    }
}
