/*
 * TextBox subclass that keeps its username or email automation metadata in step with two
 * dependency properties by calling CredentialFieldAutomation.ApplyUsernameField on itself.
 * Metadata is written on every Loaded event and on each property change once the box is loaded.
 * Its automation peer reports both class name and control type as Edit.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace WerWirdMillionaer.UI.Shell
{
    /// <summary>TextBox, die AutomationId und Label für Passwort-Manager beim Laden und bei Änderungen setzt.</summary>
    internal sealed class CredentialUsernameBox : TextBox
    {
        /// <summary>
        /// The default is the Email role, so a box with no role set is exposed as an email field.
        /// </summary>
        public static readonly DependencyProperty FieldRoleProperty =
            DependencyProperty.Register(
                nameof(FieldRole),
                typeof(CredentialFieldRole),
                typeof(CredentialUsernameBox),
                new PropertyMetadata(CredentialFieldRole.Email, OnFieldRoleChanged));

        public static readonly DependencyProperty LabelTargetProperty =
            DependencyProperty.Register(
                nameof(LabelTarget),
                typeof(FrameworkElement),
                typeof(CredentialUsernameBox),
                new PropertyMetadata(null, OnLabelTargetChanged));

        public CredentialFieldRole FieldRole
        {
            get => (CredentialFieldRole)GetValue(FieldRoleProperty);
            set => SetValue(FieldRoleProperty, value);
        }

        public FrameworkElement? LabelTarget
        {
            get => (FrameworkElement?)GetValue(LabelTargetProperty);
            set => SetValue(LabelTargetProperty, value);
        }

        public CredentialUsernameBox()
        {
            // Loaded can fire again when the box re-enters the tree; reapplying just overwrites
            // the same attached properties.
            Loaded += (_, _) => ApplyAutomation();
        }

        /// <summary>
        /// Replaces the default TextBox peer so UIA clients see the class name set in the peer
        /// below.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
            => new CredentialUsernameAutomationPeer(this);

        private static void OnFieldRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Changes made before loading are skipped here and applied later by the Loaded
            // handler.
            if (d is CredentialUsernameBox box && box.IsLoaded)
                box.ApplyAutomation();
        }

        private static void OnLabelTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CredentialUsernameBox box && box.IsLoaded)
                box.ApplyAutomation();
        }

        private void ApplyAutomation()
            => CredentialFieldAutomation.ApplyUsernameField(this, FieldRole, LabelTarget);
    }

    internal sealed class CredentialUsernameAutomationPeer : TextBoxAutomationPeer
    {
        public CredentialUsernameAutomationPeer(CredentialUsernameBox owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Edit replaces the WPF class name the base peer would otherwise report; the control type
        /// is also Edit.
        /// </summary>
        protected override string GetClassNameCore() => "Edit";

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Edit;
    }
}
