/*
 * Wraps a WPF PasswordBox in a UserControl and exposes role and label as dependency properties,
 * which are forwarded to CredentialFieldAutomation.ApplyPasswordField on the inner box. Metadata
 * is applied on each Loaded event and, once the control is loaded, whenever role or label changes.
 * Changes made before loading are picked up by the Loaded handler.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace WerWirdMillionaer.UI.Shell
{
    /// <summary>
    /// PasswordBox mit stabilen UIA-Metadaten für Passwort-Manager;
    /// die Metadaten werden beim Laden und bei Änderungen von Rolle oder Label gesetzt.
    /// </summary>
    internal sealed class CredentialPasswordBox : UserControl
    {
        /// <summary>
        /// All automation metadata, the password text and the tab index live on this inner box, not
        /// on the wrapper.
        /// </summary>
        private readonly PasswordBox _inner;

        public static readonly DependencyProperty FieldRoleProperty =
            DependencyProperty.Register(
                nameof(FieldRole),
                typeof(CredentialFieldRole),
                typeof(CredentialPasswordBox),
                new PropertyMetadata(CredentialFieldRole.Password, OnFieldRoleChanged));

        public static readonly DependencyProperty LabelTargetProperty =
            DependencyProperty.Register(
                nameof(LabelTarget),
                typeof(FrameworkElement),
                typeof(CredentialPasswordBox),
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

        public string Password
        {
            get => _inner.Password;
            // Assigning null stores an empty string.
            set => _inner.Password = value ?? string.Empty;
        }

        /// <summary>
        /// Hides Control.TabIndex and forwards it to the inner box. This only applies when the
        /// caller's static type is CredentialPasswordBox; assigning through a Control reference
        /// sets the wrapper's own index instead.
        /// </summary>
        public new int TabIndex
        {
            get => _inner.TabIndex;
            set => _inner.TabIndex = value;
        }

        public CredentialPasswordBox()
        {
            // The wrapper itself cannot take focus, so keyboard focus lands on the inner
            // PasswordBox.
            Focusable = false;
            _inner = new PasswordBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            Loaded += (_, _) =>
            {
                // The style is looked up after loading so that resources from the surrounding tree
                // can be found. If ShellPasswordBox is not found, the inner box keeps its default
                // style.
                if (TryFindResource("ShellPasswordBox") is Style style)
                    _inner.Style = style;
                ApplyAutomation();
            };
            Content = _inner;
        }

        private static void OnFieldRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Before loading, nothing is applied here; the Loaded handler applies the current role
            // and label at that point.
            if (d is CredentialPasswordBox box && box.IsLoaded)
                box.ApplyAutomation();
        }

        private static void OnLabelTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CredentialPasswordBox box && box.IsLoaded)
                box.ApplyAutomation();
        }

        private void ApplyAutomation()
            => CredentialFieldAutomation.ApplyPasswordField(_inner, FieldRole, LabelTarget);
    }
}
