using System;

namespace WerWirdMillionaer.UI.Shell;

public sealed class UpdateCheckCompletedEventArgs : EventArgs
{
    public string InstalledTag { get; init; } = string.Empty;

    public bool Success { get; init; }

    public string StatusMessage { get; init; } = string.Empty;
}
