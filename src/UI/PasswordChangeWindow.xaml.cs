/*
 * Runs a modal dialog that changes the licence account password, keeping the email and current
 * password given at construction and showing the current one prefilled. Save checks the two new
 * entries before calling the licence service. The dialog closes with DialogResult true only after
 * the service reports success, and the static ShowDialog turns that into its bool result.
 * Validation errors, service messages and exceptions appear in StatusText and leave the dialog
 * open. A busy flag and a disabled Save button stop a second request while one is pending.
 */
using System;
using System.Windows;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

public partial class PasswordChangeWindow : Window
{
    private readonly LicenseService _licenseService;
    private readonly string _email;
    private readonly string _currentPassword;
    /// <summary>
    /// True while a change request is running; SaveButton_Click checks it first so repeated clicks
    /// are ignored.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Private, so the window opens only through the static ShowDialog below.
    /// </summary>
    private PasswordChangeWindow(LicenseService licenseService, string email, string currentPassword)
    {
        InitializeComponent();
        AppIcon.ApplyTo(this);
        ShellWindowLayout.Configure(this, Header);
        _licenseService = licenseService;
        _email = email;
        _currentPassword = currentPassword;
        CurrentPasswordBox.Password = currentPassword;
        PasswordManagerLoginSupport.ConfigurePasswordChangeForm(this, CurrentPasswordBox, NewPasswordBox, ConfirmPasswordBox, SaveButton);
    }

    public static bool ShowDialog(Window owner, LicenseService licenseService, string email, string currentPassword)
    {
        var window = new PasswordChangeWindow(licenseService, email, currentPassword)
        {
            Owner = owner
        };

        // Window.ShowDialog returns a nullable bool, and both null and false map to false.
        return window.ShowDialog() == true;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSaving)
        {
            return;
        }

        var newPassword = NewPasswordBox.Password;
        var passwordRepeat = ConfirmPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(newPassword) || string.IsNullOrWhiteSpace(passwordRepeat))
        {
            ShowStatus(ServerTexts.T("license_service_bitte_fulle_alle_passwortfelder_aus"));
            return;
        }

        // Ordinal comparison, so entries that differ only in case or in culture-equivalent
        // characters count as not matching.
        if (!string.Equals(newPassword, passwordRepeat, StringComparison.Ordinal))
        {
            ShowStatus(ServerTexts.T("password_change_window_die_neuen_passworter_stimmen_nicht"));
            return;
        }

        try
        {
            SetBusy(true);
            ShowStatus(string.Empty);
            // The service gets the password given at construction, not the current text of the
            // box. ConfigureAwait(true) resumes on the UI thread, which the later StatusText and
            // DialogResult updates need.
            var result = await _licenseService.ChangePasswordAsync(_email, _currentPassword, newPassword).ConfigureAwait(true);
            if (!result.Ok)
            {
                ShowStatus(result.Message);
                return;
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The exception message is appended straight after the localised prefix.
            ShowStatus(ServerTexts.T("password_change_window_die_passwortanderung_konnte_nicht_abgeschlossen") + ex.Message);
        }
        finally
        {
            // Runs on every path, including after Close on success.
            SetBusy(false);
        }
    }

    private void SetBusy(bool isBusy)
    {
        _isSaving = isBusy;
        SaveButton.IsEnabled = !isBusy;
        SaveButton.Content = isBusy ? ServerTexts.T("common_please_wait") : ServerTexts.T("password_change_window_passwort_speichern");
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
    }
}
