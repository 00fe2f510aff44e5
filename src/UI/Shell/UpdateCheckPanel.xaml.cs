/*
 * Shows the update check of the shell: BeginCheck asks UpdateCheckService and reports the result
 * by CheckCompleted. Installing an update is the job of the separate updater, so this panel never
 * raises UpdateProgressStarted itself.
 */
using System;
using System.Windows.Controls;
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
        StatusText.Text = result.StatusMessage;
        CheckCompleted?.Invoke(this, result);
    }
}
