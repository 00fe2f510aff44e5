/*
 * A footer toggle that reads the saved menu-music setting, shows it as a checked state, glyph,
 * colour and tooltip, and starts or stops the shell music to match. Loading refreshes the toggle
 * and starts music. A click writes and saves the new setting, then applies it. The session number
 * set through BindMusicSession (0 until bound) is passed to the App on each start request.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Infrastructure.Audio;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>Compact music toggle button for shell footers.</summary>
public partial class ShellMenuMusicToggle
{
    private int _musicSession;

    public ShellMenuMusicToggle()
    {
        InitializeComponent();

        // Runs each time the control raises Loaded, not only the first time.
        Loaded += async (_, _) =>
            await RefreshAsync(startMusic: true).ConfigureAwait(true);
    }

    public void BindMusicSession(int session) => _musicSession = session;

    public async Task RefreshAsync(bool startMusic = true)
    {
        try
        {
            await GameSettingsLoader.LoadAsync().ConfigureAwait(false);
        }
        catch
        {
            // Keep shell UI usable even when settings persistence is unavailable.
        }

        // ConfigureAwait(false) above may resume off the UI thread, so the control is updated
        // through the Dispatcher.
        await Dispatcher.InvokeAsync(() =>
        {
            Visibility = Visibility.Visible;
            Toggle.IsChecked = GameSettingsLoader.MenuMusicEnabled;
            UpdateIcon();
        });

        // Music is controlled only when asked and when the running application is this program's
        // App type.
        if (!startMusic || Application.Current is not App app)
        {
            return;
        }

        if (GameSettingsLoader.MenuMusicEnabled)
        {
            app.StartShellHubMusicWithRetryAsync(_musicSession);
        }
        else
        {
            // Also marshalled to the UI thread, for the same reason as the refresh above.
            await Dispatcher.InvokeAsync(GameMenuMusicController.StopImmediate);
        }
    }

    private void UpdateIcon()
    {
        var enabled = GameSettingsLoader.MenuMusicEnabled;
        Icon.Text = enabled ? "\uE767" : "\uE74F"; // Volume / Mute (Segoe MDL2 Assets)
        Toggle.Opacity = 1;
        Icon.Foreground = enabled
            ? (Brush?)FindResource("ShellGoldBrush") ?? Brushes.Gold
            : new SolidColorBrush(Color.FromRgb(200, 212, 226));
        Icon.Opacity = enabled ? 1 : 0.88;
        Toggle.ToolTip = enabled
            ? "Menümusik aus"
            : "Menümusik an";
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        UiClickHelper.TryPlay();
        // A null IsChecked counts as off. The setting and icon update before saving, so the UI
        // responds even if saving fails.
        GameSettingsLoader.SetMenuMusicEnabled(Toggle.IsChecked == true);
        UpdateIcon();

        try
        {
            await GameSettingsLoader.SavePreferencesAsync().ConfigureAwait(true);
        }
        catch
        {
            // Keep UI usable even when persistence is temporarily blocked.
        }

        if (Application.Current is not App app)
        {
            return;
        }

        if (GameSettingsLoader.MenuMusicEnabled)
        {
            app.StartShellHubMusicWithRetryAsync(_musicSession);
        }
        else
        {
            // ConfigureAwait(true) above keeps this on the UI thread, so no Dispatcher call is
            // needed here.
            GameMenuMusicController.StopImmediate();
        }
    }
}
