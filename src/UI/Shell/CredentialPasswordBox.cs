/*
 * Wraps a PasswordBox in a user control so it can carry a credential role and a label target as
 * dependency properties. On load it gives the inner box the ShellPasswordBox style, if that
 * resource is found. It also applies password automation to the inner box, and FieldRole or
 * LabelTarget changes after load apply it again. Password and TabIndex pass straight through to
 * the inner box.
 */
using System.Windows;
using System.Windows.Controls;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>
/// Themed password box wrapper with an explicit credential role.
/// Inner WPF PasswordBox exposes standard password semantics with masked secure text.
/// </summary>
internal sealed class CredentialPasswordBox : UserControl
{
    /// <summary>
    /// Created in the constructor. The text, the tab position and all automation properties live on
    /// this inner box.
    /// </summary>
    private readonly PasswordBox _inner;

    /// <summary>
    /// Defaults to Password, which ApplyPasswordField maps to the generic "Passwort" label with
    /// current-password.
    /// </summary>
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

    /// <summary>Password held by the inner password box.</summary>
    public string Password
    {
        get => _inner.Password;
        // A null value is stored as an empty string.
        set => _inner.Password = value ?? string.Empty;
    }

    /// <summary>
    /// Hides the inherited TabIndex and forwards to the inner box, so callers typed as
    /// CredentialPasswordBox set the focusable field's position. Code holding the base type reaches
    /// the wrapper's own TabIndex instead.
    /// </summary>
    public int TabIndex
    {
        get => _inner.TabIndex;
        set => _inner.TabIndex = value;
    }

    public CredentialPasswordBox()
    {
        // The wrapper itself takes no focus, so Tab lands on the inner password box.
        Focusable = false;
        _inner = new PasswordBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        Loaded += (_, _) =>
        {
            // The style is looked up at load, once the control sits in a tree with resources; if
            // it is not found, the inner box keeps its default look.
            if (TryFindResource("ShellPasswordBox") is Style style)
            {
                _inner.Style = style;
            }

            ApplyAutomation();
        };

        Content = _inner;
    }

    private static void OnFieldRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CredentialPasswordBox box && box.IsLoaded)
        {
            box.ApplyAutomation();
        }
    }

    private static void OnLabelTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CredentialPasswordBox box && box.IsLoaded)
        {
            box.ApplyAutomation();
        }
    }

    private void ApplyAutomation()
    {
        // Automation goes on the inner box, because screen readers and Tab reach that box, not the
        // wrapper.
        CredentialFieldAutomation.ApplyPasswordField(_inner, FieldRole, LabelTarget);
    }
}
