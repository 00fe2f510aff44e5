/*
 * A clickable card with a title, subtitle and badge that raises a bubbling CardClick event on a
 * left press. It recolors its border from application resources. ApplyVisualState picks the colors
 * from IsSelected alone. Hover adds the hover background, plus the gold border on unselected
 * cards, and leaving restores the state colors. Clicking never changes IsSelected; the card only
 * raises the event. SelectionEnabled switches input, hand cursor and full opacity together.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace WerWirdMillionaer.UI.Shell;

public partial class ShellCountryCard
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(ShellCountryCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(
            nameof(Subtitle),
            typeof(string),
            typeof(ShellCountryCard),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BadgeLabelProperty =
        DependencyProperty.Register(
            nameof(BadgeLabel),
            typeof(string),
            typeof(ShellCountryCard),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// A change reapplies the state colors at once, even while the mouse is over the card.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
            nameof(IsSelected),
            typeof(bool),
            typeof(ShellCountryCard),
            new PropertyMetadata(false, OnIsSelectedChanged));

    /// <summary>
    /// Defaults to true; a default value fires no change callback, so the XAML hand cursor and full
    /// opacity remain until the value is first set.
    /// </summary>
    public static readonly DependencyProperty SelectionEnabledProperty =
        DependencyProperty.Register(
            nameof(SelectionEnabled),
            typeof(bool),
            typeof(ShellCountryCard),
            new PropertyMetadata(true, OnSelectionEnabledChanged));

    public static readonly RoutedEvent CardClickEvent =
        EventManager.RegisterRoutedEvent(
            nameof(CardClick),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(ShellCountryCard));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string BadgeLabel
    {
        get => (string)GetValue(BadgeLabelProperty);
        set => SetValue(BadgeLabelProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// Whether the card responds to mouse input and shows the hand cursor.
    /// </summary>
    public bool SelectionEnabled
    {
        get => (bool)GetValue(SelectionEnabledProperty);
        set => SetValue(SelectionEnabledProperty, value);
    }

    public event RoutedEventHandler CardClick
    {
        add => AddHandler(CardClickEvent, value);
        remove => RemoveHandler(CardClickEvent, value);
    }

    public ShellCountryCard()
    {
        InitializeComponent();
        // Applies the unselected colors at construction, because the false default of IsSelected
        // never triggers OnIsSelectedChanged.
        ApplyVisualState();
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!SelectionEnabled)
        {
            // A disabled card leaves the press unhandled.
            return;
        }

        RaiseEvent(new RoutedEventArgs(CardClickEvent, this));
        // Marked handled so ancestors' normal mouse-down handlers do not also act on the click.
        e.Handled = true;
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (!SelectionEnabled)
        {
            return;
        }

        // Each brush falls back to the current one when the key is missing or is not a Brush, so
        // without theme resources the colors stay as they are.
        CardBorder.Background = ThemeBrush("ShellModeCardHoverBrush") ?? CardBorder.Background;
        // A selected card already has the gold border, so only unselected cards gain it on hover.
        if (!IsSelected)
        {
            CardBorder.BorderBrush = ThemeBrush("ShellGoldBrush") ?? CardBorder.BorderBrush;
        }
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving always restores the state colors, whether or not selection is enabled.
        ApplyVisualState();
    }

    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ShellCountryCard card)
        {
            card.ApplyVisualState();
        }
    }

    private static void OnSelectionEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ShellCountryCard card)
        {
            return;
        }

        // Only a boxed true counts as enabled.
        var enabled = e.NewValue is true;
        card.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;
        // A disabled card is dimmed to 0.45 and is not hit-test visible, so it gets no mouse
        // events at all, including hover.
        card.Opacity = enabled ? 1.0 : 0.45;
        card.IsHitTestVisible = enabled;
        card.ApplyVisualState();
    }

    private void ApplyVisualState()
    {
        if (IsSelected)
        {
            // Selected cards use the hover background with the gold border, so hovering over them
            // changes nothing visible.
            CardBorder.Background = ThemeBrush("ShellModeCardHoverBrush") ?? CardBorder.Background;
            CardBorder.BorderBrush = ThemeBrush("ShellGoldBrush") ?? CardBorder.BorderBrush;
            return;
        }

        // Unselected cards use the surface brushes; for example, leaving after a hover swaps the
        // hover background and gold border back to these.
        CardBorder.Background = ThemeBrush("ShellModeCardSurfaceBrush") ?? CardBorder.Background;
        CardBorder.BorderBrush = ThemeBrush("ShellModeCardSurfaceBorderBrush") ?? CardBorder.BorderBrush;
    }

    private static Brush? ThemeBrush(string key)
    {
        // Only application-level resources are read. Without a current Application, or when the
        // key is missing or is not a Brush, the result is null.
        return Application.Current?.Resources[key] as Brush;
    }
}
