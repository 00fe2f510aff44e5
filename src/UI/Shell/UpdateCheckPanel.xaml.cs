/*
 * Shows the update check of the shell: BeginCheck asks UpdateCheckService and reports the result
 * by CheckCompleted. When the server names a newer release, the panel raises UpdateProgressStarted,
 * shows the download's progress, hands the file to the separate updater and closes the program.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using WerWirdMillionaer.Infrastructure.Settings;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI.Shell;

public partial class UpdateCheckPanel : UserControl
{
    public event EventHandler<UpdateCheckCompletedEventArgs>? CheckCompleted;
    public event EventHandler? UpdateProgressStarted;

    public UpdateCheckPanel()
    {
        InitializeComponent();
    }

    public async void BeginCheck()
    {
        StatusText.Text = "Suche nach Updates …";
        var result = await UpdateCheckService.CheckAsync().ConfigureAwait(true);
        if (result.DownloadUrl != null)
        {
            UpdateProgressStarted?.Invoke(this, EventArgs.Empty);
            result = await UpdateCheckService.DownloadAsync(result, new Progress<string>(text => StatusText.Text = text)).ConfigureAwait(true);
            if (result.UpdaterStart != null)
            {
                Process.Start(result.UpdaterStart);
                CacheSession.IsUpdateShutdownInProgress = true;
                Application.Current.Shutdown();
                return;
            }
        }

        StatusText.Text = result.StatusMessage;
        CheckCompleted?.Invoke(this, result);
    }
}
