/*
 * Card of a game mode or country package in the shell: icon, title and description. A left press
 * raises the bubbling CardClick routed event (also offered as Click for markup).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WerWirdMillionaer.UI.Shell;

public partial class ShellModeCard : UserControl
{
    /// <summary>
    /// Title and Description default to an empty string, so they read as non-null until a null is
    /// set explicitly. IconSource has no default and reads as null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ShellModeCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(ShellModeCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(ShellModeCard));

    /// <summary>
    /// The event bubbles, so a parent can handle CardClick for all of its cards with one handler
    /// and tell them apart by the event's source.
    /// </summary>
    public static readonly RoutedEvent CardClickEvent =
        EventManager.RegisterRoutedEvent(nameof(CardClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ShellModeCard));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public event RoutedEventHandler CardClick
    {
        add => AddHandler(CardClickEvent, value);
        remove => RemoveHandler(CardClickEvent, value);
    }

    /// <summary>
    /// Click registers on the same routed event as CardClick. A handler added through both names is
    /// therefore called twice per press.
    /// </summary>
    public event RoutedEventHandler Click
    {
        add => AddHandler(CardClickEvent, value);
        remove => RemoveHandler(CardClickEvent, value);
    }

    public ShellModeCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This runs on the tunneling preview of the left press, so the card fires on press rather than
    /// release. Dragging off the card cannot cancel the click.
    /// </summary>
    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A disabled card neither raises the event nor marks the press handled.
        if (!IsEnabled)
            return;
        RaiseEvent(new RoutedEventArgs(CardClickEvent, this));
        // Marking the preview handled keeps the press from the card's child elements and from the
        // ordinary MouseLeftButtonDown route.
        e.Handled = true;
    }
}
