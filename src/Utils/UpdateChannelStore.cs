namespace WerWirdMillionaer.Utils;

/// <summary>
/// Update channel reported by the server bootstrap, held in memory only like the server origin.
/// Resolve() yields the lower-case channel name ("release" by default, "development" for the dev backend).
/// </summary>
internal static class UpdateChannelStore
{
    private const string DefaultChannel = "release";
    private static string? _channel;

    public static string Resolve()
        => string.IsNullOrWhiteSpace(_channel) ? DefaultChannel : _channel!;

    public static void LoadPersistedChannel(string? channel)
    {
        _channel = string.IsNullOrWhiteSpace(channel) ? null : channel.Trim().ToLowerInvariant();
    }
}
