/*
 * Runs a modal dialog where the user enters an email and either looks up their username or
 * requests a temporary password through AccountRecoveryService. Both click handlers apply the same
 * email check, then run the request through RunBusyAsync. RunBusyAsync sets the shared _isBusy
 * flag and disables both buttons for the length of the request. Every outcome ends in ShowResult,
 * which colours the message by error state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace WerWirdMillionaer.UI;

public partial class AccountRecoveryWindow : Window
{
    /// <summary>
    /// Checked at the start of both handlers, so a second click during an awaited request is
    /// ignored.
    /// </summary>
    private bool _isBusy;

    public AccountRecoveryWindow()
    {
        InitializeComponent();
        Utils.AppIcon.ApplyTo(this);
        Shell.ShellWindowLayout.Configure(this, Header);
        Shell.PasswordManagerLoginSupport.ConfigureEmailOnlyForm(this, EmailBox, ResetButton);
    }

    public static void Show(Window? owner, string? prefilledEmail = null)
    {
        var window = new AccountRecoveryWindow();
        // A blank or whitespace-only prefill leaves the box empty; any other value is trimmed
        // first.
        if (!string.IsNullOrWhiteSpace(prefilledEmail))
            window.EmailBox.Text = prefilledEmail.Trim();
        if (owner != null)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        UiClickHelper.TryPlay();
        // Blocks the caller until the dialog closes.
        window.ShowDialog();
    }

    private async void LookupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        var email = EmailBox.Text.Trim();
        // Any non-blank text containing '@' passes, so "a@" is accepted.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            ShowResult("Bitte gib eine gültige E-Mail-Adresse ein.", isError: true);
            return;
        }

        await RunBusyAsync(async () =>
        {
            // ConfigureAwait(true) resumes on the UI thread, which ShowResult needs to touch
            // controls.
            var result = await AccountRecoveryService.LookupUsernameAsync(email).ConfigureAwait(true);
            if (!result.Ok)
            {
                ShowResult(result.Message, isError: true);
                return;
            }

            if (result.Recognized)
            {
                // With DisplayName "Max", the text becomes the message, a blank line, then
                // "Registriert als: Max".
                var text = string.IsNullOrWhiteSpace(result.DisplayName)
                    ? result.Message
                    : $"{result.Message}\n\nRegistriert als: {result.DisplayName.Trim()}";
                ShowResult(text, isError: false);
            }
            else
                ShowResult(result.Message, isError: false);
        }).ConfigureAwait(true);
    }

    private async void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        var email = EmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            ShowResult("Bitte gib eine gültige E-Mail-Adresse ein.", isError: true);
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await AccountRecoveryService.RequestPasswordResetAsync(email).ConfigureAwait(true);
            // A null result shows the fallback text in error colour, because result?.Ok != true is
            // true for null.
            ShowResult(result?.Message ?? "Falls eine passende E-Mail gefunden wurde, wurde ein temporäres Passwort versendet. Es ist 1 Stunde gültig.", isError: result?.Ok != true);
        }).ConfigureAwait(true);
    }

    private async Task RunBusyAsync(Func<Task> action)
    {
        SetBusy(true);
        try
        {
            await action().ConfigureAwait(true);
        }
        finally
        {
            // Runs in finally, so both buttons re-enable even when the request throws.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        LookupButton.IsEnabled = !busy;
        ResetButton.IsEnabled = !busy;
        LookupButton.Content = busy ? "Bitte warten …" : "Benutzername anzeigen";
        ResetButton.Content = busy ? "Bitte warten …" : "Temporäres Passwort anfordern";
    }

    private void ShowResult(string message, bool isError)
    {
        ResultText.Text = message;
        ResultText.Foreground = isError ? Brushes.LightCoral : Brushes.LightGoldenrodYellow;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
