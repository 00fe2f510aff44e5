using System;
using System.Diagnostics;

namespace WerWirdMillionaer.UI.Shell;

public sealed class UpdateCheckCompletedEventArgs : EventArgs
{
    public string InstalledTag { get; init; } = string.Empty;

    public bool Success { get; init; }

    public string StatusMessage { get; init; } = string.Empty;

    /// <summary>Download of the newer release the server names, if any.</summary>
    public string? DownloadUrl { get; init; }

    /// <summary>After a finished download: the updater start that installs it.</summary>
    public ProcessStartInfo? UpdaterStart { get; init; }
}
