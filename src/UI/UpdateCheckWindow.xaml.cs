/*
 * Starts an update check once the window has loaded, then closes with the check's success as the
 * dialog result.
 */
using System.Windows;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

public partial class UpdateCheckWindow : Window
{
    public UpdateCheckWindow()
    {
        InitializeComponent();
        AppIcon.ApplyTo(this);
        ShellWindowLayout.Configure(this, Header);
        Title = LoginGreetingText.ProductTitle;
        UpdatePanel.CheckCompleted += OnCheckCompleted;
        // Deferred to Loaded so the CheckCompleted handler is already attached when the check
        // begins.
        Loaded += (_, _) => UpdatePanel.BeginCheck();
    }

    private void OnCheckCompleted(object? sender, UpdateCheckCompletedEventArgs e)
    {
        DialogResult = e.Success;
        Close();
    }
}
