/*
 * Modal dialog that sends the current password and a new one to the license service, and closes
 * with a positive result only when the service reports success. The static ShowDialog builds the
 * window, sets its owner and turns the dialog result into a bool. SaveButton_Click validates the
 * inputs, awaits the service and drives the busy state through SetBusy.
 */
using System;
using System.Windows;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Passwortänderung. Das neue Passwort wird zusammen mit dem bisherigen
    /// Passwort an den Lizenzdienst übermittelt.
    /// </summary>
    public partial class PasswordChangeWindow : Window
    {
        private readonly LicenseService _licenseService;
        private readonly string _email;
        private readonly string _currentPassword;
        /// <summary>
        /// Set by SetBusy while a save is in flight, so further clicks return early.
        /// </summary>
        private bool _isSaving;

        private PasswordChangeWindow(LicenseService licenseService, string email, string currentPassword)
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            Shell.ShellWindowLayout.Configure(this, Header);
            _licenseService = licenseService;
            _email = email;
            _currentPassword = currentPassword;
            // The current password comes from the caller and is only displayed here; the value
            // sent to the service is the stored field, not whatever the box holds later.
            CurrentPasswordBox.Password = currentPassword;
            Shell.PasswordManagerLoginSupport.ConfigurePasswordChangeForm(
                this,
                CurrentPasswordBox,
                NewPasswordBox,
                ConfirmPasswordBox,
                SaveButton);
        }

        public static bool ShowDialog(Window owner, LicenseService licenseService, string email, string currentPassword)
        {
            var window = new PasswordChangeWindow(licenseService, email, currentPassword)
            {
                Owner = owner,
            };

            // Window.ShowDialog returns null or false when the window is closed any other way, so
            // only a successful save yields true.
            return window.ShowDialog() == true;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving)
            {
                return;
            }

            var newPassword = NewPasswordBox.Password;
            var confirmationPassword = ConfirmPasswordBox.Password;
            // Whitespace-only entries count as empty; the new password is compared to the
            // confirmation ordinally, so case and accents must match exactly.
            if (string.IsNullOrWhiteSpace(newPassword) || string.IsNullOrWhiteSpace(confirmationPassword))
            {
                ShowStatus("Bitte fülle alle Passwortfelder aus.");
                return;
            }

            if (!string.Equals(newPassword, confirmationPassword, StringComparison.Ordinal))
            {
                ShowStatus("Die neuen Passwörter stimmen nicht überein.");
                return;
            }

            try
            {
                SetBusy(true);
                ShowStatus(string.Empty);

                // ConfigureAwait(true) resumes on the UI thread, which the status text, dialog
                // result and button updates below require.
                var result = await _licenseService.ChangePasswordAsync(_email, _currentPassword, newPassword)
                    .ConfigureAwait(true);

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
                ShowStatus("Die Passwortänderung konnte nicht abgeschlossen werden:\n" + ex.Message);
            }
            finally
            {
                // Runs after success, failure and exceptions alike, re-enabling the button and
                // resetting its caption.
                SetBusy(false);
            }
        }

        private void SetBusy(bool isBusy)
        {
            _isSaving = isBusy;
            SaveButton.IsEnabled = !isBusy;
            SaveButton.Content = isBusy ? "Bitte warten …" : "Passwort speichern";
        }

        private void ShowStatus(string message)
        {
            StatusText.Text = message;
        }
    }
}
