/*
 * Attaches UI Automation metadata to WPF login and password-change forms so that credential tools
 * reading the automation tree can tell windows, forms, fields and submit buttons apart. The window
 * and form calls put the site URL from BuildLoginSiteUrl into help text. The field calls set
 * automation ids, names, item types and an autocomplete hint chosen by CredentialFieldRole. The
 * two Dispatcher-based helpers defer their work until the form is shown. All methods are stateless
 * and only write attached properties, so calling one again overwrites the values it wrote earlier.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI.Shell
{
    /// <summary>UIA-Metadaten für Passwort-Manager-Erkennung (WPF AutomationProperties und AutomationPeer)</summary>
    internal static class CredentialFieldAutomation
    {
        /// <summary>
        /// ConfigureLoginForm puts the form id on the form root, and ConfigureSubmitButton puts the
        /// submit id on the button when isLogin is true.
        /// </summary>
        internal const string LoginFormAutomationId = "login-form";
        internal const string LoginSubmitAutomationId = "login-submit";

        /// <summary>Anmeldefenster als eigener Passwort-Kontext markieren</summary>
        public static void ConfigureLoginWindow(Window window)
        {
            // The window carries the URL twice: once as a login-url= help text and once as the raw
            // item status value.
            string siteUrl = BuildLoginSiteUrl();
            AutomationProperties.SetName(window, "Wer wird Millionär – Anmeldung");
            AutomationProperties.SetHelpText(window, $"login-url={siteUrl}");
            AutomationProperties.SetItemStatus(window, siteUrl);
        }

        /// <summary>
        /// Gives the form container the fixed login-form id and the same login-url help text as the
        /// window, so both levels carry the site URL.
        /// </summary>
        public static void ConfigureLoginForm(DependencyObject formRoot)
        {
            string siteUrl = BuildLoginSiteUrl();
            AutomationProperties.SetAutomationId(formRoot, LoginFormAutomationId);
            AutomationProperties.SetName(formRoot, "Anmeldung");
            AutomationProperties.SetHelpText(formRoot, $"login-url={siteUrl}");
        }

        public static void ConfigureSubmitButton(Button submitButton, bool isLogin)
        {
            AutomationProperties.SetAutomationId(
                submitButton,
                isLogin ? LoginSubmitAutomationId : "password-change-submit");
            // The name falls back to a fixed German label only when Content is null; otherwise it
            // is whatever the content's ToString returns.
            AutomationProperties.SetName(submitButton, submitButton.Content?.ToString() ?? (isLogin ? "Anmelden" : "Speichern"));
            AutomationProperties.SetItemType(submitButton, "submit");
        }

        public static void ApplyUsernameField(TextBox textBox, CredentialFieldRole role, FrameworkElement? label = null)
        {
            // The Email role changes the name and the item type, and every other role is treated
            // as a plain username. The help text stays autocomplete=username in both cases.
            bool isEmail = role == CredentialFieldRole.Email;
            string labelText = isEmail ? "E-Mail" : "Benutzername";

            AutomationProperties.SetAutomationId(textBox, "username");
            AutomationProperties.SetName(textBox, labelText);
            AutomationProperties.SetIsRequiredForForm(textBox, true);
            AutomationProperties.SetItemType(textBox, isEmail ? "email" : "text");
            AutomationProperties.SetHelpText(textBox, "autocomplete=username");

            // A null label leaves any LabeledBy value set by an earlier call in place.
            if (label != null)
                AutomationProperties.SetLabeledBy(textBox, label);

            textBox.IsTabStop = true;
        }

        public static void ApplyPasswordField(Control passwordField, CredentialFieldRole role, FrameworkElement? label = null)
        {
            string automationId;
            string labelText;
            string autocomplete;

            // Any role other than the three listed falls to the generic entry; for example, the
            // default Password role gives id password with autocomplete current-password. The
            // confirmation field shares the new-password autocomplete with the new password but
            // keeps its own id.
            switch (role)
            {
                case CredentialFieldRole.CurrentPassword:
                    automationId = "current-password";
                    labelText = "Aktuelles Passwort";
                    autocomplete = "current-password";
                    break;
                case CredentialFieldRole.NewPassword:
                    automationId = "new-password";
                    labelText = "Neues Passwort";
                    autocomplete = "new-password";
                    break;
                case CredentialFieldRole.NewPasswordConfirmation:
                    automationId = "new-password-confirmation";
                    labelText = "Neues Passwort wiederholen";
                    autocomplete = "new-password";
                    break;
                default:
                    automationId = "password";
                    labelText = "Passwort";
                    autocomplete = "current-password";
                    break;
            }

            AutomationProperties.SetAutomationId(passwordField, automationId);
            AutomationProperties.SetName(passwordField, labelText);
            AutomationProperties.SetIsRequiredForForm(passwordField, true);
            AutomationProperties.SetItemType(passwordField, "password");
            AutomationProperties.SetHelpText(passwordField, $"autocomplete={autocomplete}");

            if (label != null)
                AutomationProperties.SetLabeledBy(passwordField, label);

            passwordField.IsTabStop = true;
        }

        /// <summary>UIA-Strukturänderung melden, sobald das Formular sichtbar ist</summary>
        public static void NotifyFormDisplayed(DependencyObject formRoot)
        {
            if (formRoot is not UIElement element)
                return;

            // The work is queued on the dispatcher, so the event is raised after the current
            // handler finishes. FromElement only returns a peer that already exists, so if no peer
            // has been created, no event is raised.
            element.Dispatcher.BeginInvoke(new Action(() =>
            {
                var peer = UIElementAutomationPeer.FromElement(element);
                peer?.RaiseAutomationEvent(AutomationEvents.StructureChanged);
            }));
        }

        public static void FocusUsernameField(TextBox usernameBox)
        {
            // Visibility and enabled state are checked when the queued action runs, not at call
            // time. SelectAll makes typing replace any prefilled text.
            usernameBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!usernameBox.IsVisible || !usernameBox.IsEnabled)
                    return;

                usernameBox.Focus();
                usernameBox.SelectAll();
            }));
        }

        internal static string BuildLoginSiteUrl()
        {
            // Trailing slashes are collapsed to exactly one, so base/ and base// both become
            // base/. Any exception while reading or trimming the base URL, including one from a
            // null value, returns a fixed default URL instead.
            try { return ApiEndpoints.SiteBaseUrl.TrimEnd('/') + "/"; }
            catch { return "https://millionaer.example/"; }
        }
    }
}
