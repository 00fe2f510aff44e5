/*
 * A text box that applies the username or e-mail automation properties from
 * CredentialFieldAutomation each time it loads. It applies them again when FieldRole or
 * LabelTarget changes on a loaded box. Its automation peer reports the class name and control type
 * Edit.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>
/// Themed text box with explicit credential role and automation peer that reports Edit text-field semantics.
/// </summary>
internal sealed class CredentialUsernameBox : TextBox
{
    /// <summary>
    /// Defaults to Email, so a box without an explicit role is announced as an e-mail field with
    /// ItemType "email".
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
        // Values set before loading, including those from XAML, take effect here, because the
        // change callbacks skip boxes that are not loaded.
        Loaded += (_, _) => ApplyAutomation();
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CredentialUsernameAutomationPeer(this);
    }

    private static void OnFieldRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Before load the change is left to the Loaded handler, so several properties set in XAML
        // cause one application rather than one per property.
        if (d is CredentialUsernameBox box && box.IsLoaded)
        {
            box.ApplyAutomation();
        }
    }

    private static void OnLabelTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CredentialUsernameBox box && box.IsLoaded)
        {
            box.ApplyAutomation();
        }
    }

    private void ApplyAutomation()
    {
        CredentialFieldAutomation.ApplyUsernameField(this, FieldRole, LabelTarget);
    }
}

internal sealed class CredentialUsernameAutomationPeer : TextBoxAutomationPeer
{
    public CredentialUsernameAutomationPeer(CredentialUsernameBox owner)
        : base(owner)
    {
    }

    /// <summary>
    /// Reports "Edit" as the class name instead of the TextBox peer's default.
    /// </summary>
    protected override string GetClassNameCore() => "Edit";

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Edit;
}
