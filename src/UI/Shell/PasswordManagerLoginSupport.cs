/*
 * Wires whole credential forms. Each configure method names the window and tags it with the login
 * URL, configures the submit button when one is given and sets a tab order starting at 1. The
 * login form's root also gets the form id. NotifyLoginFormDisplayed is meant for after the login
 * surface is visible: it announces the form and focuses the username box. Field roles and labels
 * come from the credential box controls themselves.
 */
using System.Windows;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>
/// Configures native controls as semantic login/compose controls for password managers and screen readers.
/// </summary>
internal static class PasswordManagerLoginSupport
{
    /// <summary>
    /// Login surface that users, password managers, and screen readers treat as the site login form.
    /// </summary>
    public static void ConfigureLoginForm(
        Window window,
        DependencyObject formRoot,
        CredentialUsernameBox usernameBox,
        CredentialPasswordBox passwordBox,
        System.Windows.Controls.Button submitButton)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(formRoot);
        ArgumentNullException.ThrowIfNull(usernameBox);
        ArgumentNullException.ThrowIfNull(passwordBox);
        ArgumentNullException.ThrowIfNull(submitButton);

        // Window, form root and button are tagged here; the username and password boxes apply
        // their own automation from their Loaded handlers.
        CredentialFieldAutomation.ConfigureLoginWindow(window);
        CredentialFieldAutomation.ConfigureLoginForm(formRoot);
        CredentialFieldAutomation.ConfigureSubmitButton(submitButton, isLogin: true);

        // Tab order is username, password, submit; for the password box this sets the inner
        // PasswordBox's index.
        usernameBox.TabIndex = 1;
        passwordBox.TabIndex = 2;
        submitButton.TabIndex = 3;
    }

    /// <summary>
    /// Password change form with current, new and confirmation password fields.
    /// </summary>
    public static void ConfigurePasswordChangeForm(
        Window window,
        CredentialPasswordBox currentPasswordBox,
        CredentialPasswordBox newPasswordBox,
        CredentialPasswordBox confirmPasswordBox,
        System.Windows.Controls.Button submitButton)
    {
        ArgumentNullException.ThrowIfNull(window);

        // The password-change window gets the same name and URL as the login window, while its
        // button gets the password-change id.
        CredentialFieldAutomation.ConfigureLoginWindow(window);
        CredentialFieldAutomation.ConfigureSubmitButton(submitButton, isLogin: false);

        // Tab order is current, new, confirmation, then submit.
        currentPasswordBox.TabIndex = 1;
        newPasswordBox.TabIndex = 2;
        confirmPasswordBox.TabIndex = 3;
        submitButton.TabIndex = 4;
    }

    /// <summary>
    /// Email change form labeled as an email field for password managers and accessibility.
    /// </summary>
    public static void ConfigureEmailOnlyForm(
        Window window,
        CredentialUsernameBox emailBox,
        System.Windows.Controls.Button? submitButton = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(emailBox);

        CredentialFieldAutomation.ConfigureLoginWindow(window);
        // Forcing the Email role reapplies automation at once if the box is already loaded;
        // otherwise it is applied at load.
        emailBox.FieldRole = CredentialFieldRole.Email;
        emailBox.TabIndex = 1;
        // Without a submit button only the e-mail box is placed in tab order.
        if (submitButton is not null)
        {
            CredentialFieldAutomation.ConfigureSubmitButton(submitButton, isLogin: false);
            submitButton.TabIndex = 2;
        }
    }

    /// <summary>
    /// After the login surface becomes visible: raise an automation structure change and focus the username field.
    /// </summary>
    public static void NotifyLoginFormDisplayed(
        DependencyObject formRoot,
        CredentialUsernameBox usernameBox)
    {
        // Both calls only queue work on the dispatcher, so the announcement and the focus change
        // happen after this method returns.
        CredentialFieldAutomation.NotifyFormDisplayed(formRoot);
        CredentialFieldAutomation.FocusUsernameField(usernameBox);
    }
}
