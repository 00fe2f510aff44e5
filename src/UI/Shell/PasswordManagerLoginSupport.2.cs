/*
 * Configures whole credential forms in one call. Each method marks the window through
 * CredentialFieldAutomation.ConfigureLoginWindow, configures the submit button where one is given,
 * and assigns ascending tab indexes so keyboard order follows the fields. Field-level metadata
 * comes from the CredentialUsernameBox and CredentialPasswordBox controls themselves when they
 * load. NotifyLoginFormDisplayed only queues a structure-change event and the username focus on
 * the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WerWirdMillionaer.UI.Shell
{
    /// <summary>
    /// Gemeinsames Verhalten für Passwort-Manager bei Anmelde-, Passwort- und E-Mail-Formularen.
    /// </summary>
    internal static class PasswordManagerLoginSupport
    {
        public static void ConfigureLoginForm(
            Window window,
            DependencyObject formRoot,
            CredentialUsernameBox usernameBox,
            CredentialPasswordBox passwordBox,
            Button submitButton)
        {
            // Every argument is checked before any property is written, so a null argument leaves
            // the window and form unchanged.
            if (window is null) throw new ArgumentNullException(nameof(window));
            if (formRoot is null) throw new ArgumentNullException(nameof(formRoot));
            if (usernameBox is null) throw new ArgumentNullException(nameof(usernameBox));
            if (passwordBox is null) throw new ArgumentNullException(nameof(passwordBox));
            if (submitButton is null) throw new ArgumentNullException(nameof(submitButton));

            CredentialFieldAutomation.ConfigureLoginWindow(window);
            CredentialFieldAutomation.ConfigureLoginForm(formRoot);
            CredentialFieldAutomation.ConfigureSubmitButton(submitButton, isLogin: true);

            // WPF Tab-Reihenfolge Benutzername → Passwort → Anmelden
            usernameBox.TabIndex = 1;
            // Because the variable is typed as CredentialPasswordBox, this sets the inner
            // PasswordBox's index, not the wrapper's.
            passwordBox.TabIndex = 2;
            submitButton.TabIndex = 3;
        }

        public static void ConfigurePasswordChangeForm(
            Window window,
            CredentialPasswordBox currentPasswordBox,
            CredentialPasswordBox newPasswordBox,
            CredentialPasswordBox confirmPasswordBox,
            Button submitButton)
        {
            if (window is null) throw new ArgumentNullException(nameof(window));

            // Reuses the login window marking, so the change dialog carries the same site URL. The
            // button gets the password-change-submit id.
            CredentialFieldAutomation.ConfigureLoginWindow(window);
            CredentialFieldAutomation.ConfigureSubmitButton(submitButton, isLogin: false);

            // The boxes' FieldRole values are not set here; they must come from the caller or the
            // markup.
            currentPasswordBox.TabIndex = 1;
            newPasswordBox.TabIndex = 2;
            confirmPasswordBox.TabIndex = 3;
            submitButton.TabIndex = 4;
        }

        public static void ConfigureEmailOnlyForm(
            Window window,
            CredentialUsernameBox emailBox,
            Button? submitButton = null)
        {
            if (window is null) throw new ArgumentNullException(nameof(window));
            if (emailBox is null) throw new ArgumentNullException(nameof(emailBox));

            CredentialFieldAutomation.ConfigureLoginWindow(window);
            // If the box is already loaded, setting the role triggers its change callback;
            // otherwise the Loaded handler applies the role.
            emailBox.FieldRole = CredentialFieldRole.Email;
            emailBox.TabIndex = 1;

            // Without a submit button, only the email box gets a tab index.
            if (submitButton is not null)
            {
                CredentialFieldAutomation.ConfigureSubmitButton(submitButton, isLogin: false);
                submitButton.TabIndex = 2;
            }
        }

        /// <summary>Nach Sichtbarkeit des Anmeldeformulars die Strukturänderung melden und den Benutzernamen fokussieren.</summary>
        public static void NotifyLoginFormDisplayed(
            DependencyObject formRoot,
            CredentialUsernameBox usernameBox)
        {
            // Both calls only queue work on the dispatcher and return at once, with the structure
            // event queued ahead of the focus.
            CredentialFieldAutomation.NotifyFormDisplayed(formRoot);
            CredentialFieldAutomation.FocusUsernameField(usernameBox);
        }
    }
}
