/*
 * Sets UI Automation properties on login, password-change and e-mail forms so screen readers and
 * password managers see named, typed, required fields. The window and the form root both carry the
 * login site URL, built from ApiEndpoints.SiteBaseUrl. Each field carries an autocomplete token in
 * its help text. The field helpers are called by the credential box controls when they load. The
 * notify and focus helpers queue their work on the element's dispatcher instead of running it
 * inline.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>
/// Expose credential fields as semantic login controls for password managers and screen readers.
/// The login surface is a top-level window named and flagged as the WER WIRD MILLIONÄR login page.
/// </summary>
internal static class CredentialFieldAutomation
{
    /// <summary>
    /// These ids let automation clients find the form root and the login button; a password-change
    /// button gets a different id in ConfigureSubmitButton.
    /// </summary>
    internal const string LoginFormAutomationId = "login-form";
    internal const string LoginSubmitAutomationId = "login-submit";

    public static void ConfigureLoginWindow(Window window)
    {
        var loginUrl = BuildLoginSiteUrl();
        AutomationProperties.SetName(window, ServerTexts.T("credential_field_automation_wer_wird_millionar_anmeldung"));
        // The URL is set twice: as a "login-url=" pair in the help text and bare in ItemStatus.
        AutomationProperties.SetHelpText(window, $"login-url={loginUrl}");
        AutomationProperties.SetItemStatus(window, loginUrl);
    }

    /// <summary>
    /// Names the embedded login group and tags it with the login site URL.
    /// </summary>
    public static void ConfigureLoginForm(DependencyObject formRoot)
    {
        var loginUrl = BuildLoginSiteUrl();
        AutomationProperties.SetAutomationId(formRoot, LoginFormAutomationId);
        AutomationProperties.SetName(formRoot, ServerTexts.T("automation_login_form"));
        AutomationProperties.SetHelpText(formRoot, $"login-url={loginUrl}");
    }

    public static void ConfigureSubmitButton(Button submitButton, bool isLogin)
    {
        AutomationProperties.SetAutomationId(
            submitButton,
            isLogin ? LoginSubmitAutomationId : "password-change-submit");
        // The button's visible content text wins; only when Content is null does the name fall
        // back to the login or save label from ServerTexts.T, and non-text content is named by its
        // ToString() result.
        AutomationProperties.SetName(submitButton, submitButton.Content?.ToString() ?? (isLogin ? ServerTexts.T("automation_login_submit") : ServerTexts.T("automation_save_submit")));
        // ItemType "submit" marks the button as the form's submit action.
        AutomationProperties.SetItemType(submitButton, "submit");
    }

    public static void ApplyUsernameField(TextBox textBox, CredentialFieldRole role, FrameworkElement? label = null)
    {
        var isEmail = role == CredentialFieldRole.Email;
        var name = isEmail ? ServerTexts.T("automation_email") : ServerTexts.T("automation_username");
        // Both roles use the id "username"; only the name and the ItemType ("email" or "text")
        // differ for e-mail fields.
        AutomationProperties.SetAutomationId(textBox, "username");
        AutomationProperties.SetName(textBox, name);
        AutomationProperties.SetIsRequiredForForm(textBox, true);
        AutomationProperties.SetItemType(textBox, isEmail ? "email" : "text");
        // The autocomplete token is "username" for e-mail fields as well.
        AutomationProperties.SetHelpText(textBox, "autocomplete=username");
        if (label is not null)
        {
            AutomationProperties.SetLabeledBy(textBox, label);
        }
        // Set to true so the field stays reachable by Tab.
        textBox.IsTabStop = true;
    }

    public static void ApplyPasswordField(
        Control passwordField,
        CredentialFieldRole role,
        FrameworkElement? label = null)
    {
        // Maps the role to an id, a label and an autocomplete token. New password and confirmation
        // both use "new-password". Any other role, including Password, gets the fixed "Passwort"
        // label with current-password.
        var (automationId, name, autocomplete) = role switch
        {
            CredentialFieldRole.CurrentPassword => ("current-password", ServerTexts.T("password_change_window_aktuelles_passwort"), "current-password"),
            CredentialFieldRole.NewPassword => ("new-password", ServerTexts.T("password_change_window_neues_passwort"), "new-password"),
            CredentialFieldRole.NewPasswordConfirmation => ("new-password-confirmation", ServerTexts.T("password_change_window_neues_passwort_wiederholen"), "new-password"),
            _ => ("password", "Passwort", "current-password"),
        };

        AutomationProperties.SetAutomationId(passwordField, automationId);
        AutomationProperties.SetName(passwordField, name);
        AutomationProperties.SetIsRequiredForForm(passwordField, true);
        AutomationProperties.SetItemType(passwordField, "password");
        AutomationProperties.SetHelpText(passwordField, $"autocomplete={autocomplete}");
        if (label is not null)
        {
            AutomationProperties.SetLabeledBy(passwordField, label);
        }
        passwordField.IsTabStop = true;
    }

    /// <summary>
    /// Announce that the login surface has appeared without moving keyboard focus.
    /// </summary>
    public static void NotifyFormDisplayed(DependencyObject formRoot)
    {
        // An element that is not a UIElement has no automation peer to raise from, so nothing is
        // announced.
        if (formRoot is not UIElement element)
        {
            return;
        }

        element.Dispatcher.BeginInvoke(() =>
        {
            // FromElement returns null when no peer has been created yet, and then no event is
            // raised.
            var peer = UIElementAutomationPeer.FromElement(element);
            peer?.RaiseAutomationEvent(AutomationEvents.StructureChanged);
        });
    }

    public static void FocusUsernameField(TextBox usernameBox)
    {
        usernameBox.Dispatcher.BeginInvoke(() =>
        {
            // The check runs when the queued call executes, not when it was queued, so a box that
            // was hidden or disabled in between is left unfocused.
            if (!usernameBox.IsVisible || !usernameBox.IsEnabled)
            {
                return;
            }

            usernameBox.Focus();
            // Selecting any prefilled text lets the first keystroke replace it.
            usernameBox.SelectAll();
        });
    }

    internal static string BuildLoginSiteUrl()
    {
        // All trailing slashes are trimmed and then exactly one is added, so a base ending in
        // zero, one or several slashes gives the same result.
        return ApiEndpoints.SiteBaseUrl.TrimEnd('/') + "/";
    }
}
