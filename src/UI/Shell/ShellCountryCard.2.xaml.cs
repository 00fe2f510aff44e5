/*
 * A clickable card control that shows a title, subtitle and badge, all bound to dependency
 * properties, and paints its borders from brushes in the application resources. IsSelected chooses
 * the resting look through ApplyVisualState. Hover lays a temporary highlight over that look, and
 * leaving the card restores it. A left-button press raises the bubbling CardClick event, but only
 * while SelectionEnabled is true. When SelectionEnabled is false, the card is dimmed and stops
 * taking hit tests.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>Interactive shell card (country or menu mode) with click event and selection state.</summary>
public partial class ShellCountryCard : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(ShellCountryCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(ShellCountryCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BadgeLabelProperty = DependencyProperty.Register(
        nameof(BadgeLabel), typeof(string), typeof(ShellCountryCard), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Default false; each change repaints the card through OnIsSelectedChanged.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
        nameof(IsSelected), typeof(bool), typeof(ShellCountryCard),
        new PropertyMetadata(false, OnIsSelectedChanged));

    /// <summary>
    /// The callback runs only when the value changes, so a card left at the default true never has
    /// its cursor, opacity or hit-test flag set by this code.
    /// </summary>
    public static readonly DependencyProperty SelectionEnabledProperty = DependencyProperty.Register(
        nameof(SelectionEnabled), typeof(bool), typeof(ShellCountryCard),
        new PropertyMetadata(true, OnSelectionEnabledChanged));

    /// <summary>
    /// Bubble routing lets one handler on a parent panel serve many cards, with the clicked card as
    /// the event source.
    /// </summary>
    public static readonly RoutedEvent CardClickEvent = EventManager.RegisterRoutedEvent(
        nameof(CardClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ShellCountryCard));

    public ShellCountryCard()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates CardBorder and BadgeBorder; it paints the
        // unselected brushes at once.
        ApplyVisualState();
    }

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

    /// <summary>
    /// Raises CardClick and then marks the press handled, so it goes no further through the tree.
    /// The SelectionEnabled check backs up the IsHitTestVisible switch.
    /// </summary>
    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!SelectionEnabled)
        {
            return;
        }

        RaiseEvent(new RoutedEventArgs(CardClickEvent, this));
        e.Handled = true;
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (!SelectionEnabled)
        {
            return;
        }

        // Each brush assignment falls back to the current brush when the resource key is absent.
        // The gold border is added only for unselected cards, because selected ones already have
        // it.
        CardBorder.Background = ThemeBrush("ShellModeCardHoverBrush") ?? CardBorder.Background;
        if (!IsSelected)
        {
            CardBorder.BorderBrush = ThemeBrush("ShellGoldBrush") ?? CardBorder.BorderBrush;
        }
    }

    /// <summary>
    /// Restores the selected or unselected look, which undoes the hover highlight.
    /// </summary>
    private void OnMouseLeave(object sender, MouseEventArgs e) => ApplyVisualState();

    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ShellCountryCard card)
        {
            card.ApplyVisualState();
        }
    }

    private static void OnSelectionEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ShellCountryCard card)
        {
            // Treats any non-bool new value as disabled.
            var enabled = e.NewValue is bool b && b;
            card.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;
            card.Opacity = enabled ? 1 : 0.45;
            card.IsHitTestVisible = enabled;
            card.ApplyVisualState();
        }
    }

    /// <summary>
    /// A selected card reuses the hover background and adds gold to both the card and badge
    /// borders.
    /// </summary>
    private void ApplyVisualState()
    {
        if (IsSelected)
        {
            CardBorder.Background = ThemeBrush("ShellModeCardHoverBrush") ?? CardBorder.Background;
            CardBorder.BorderBrush = ThemeBrush("ShellGoldBrush") ?? CardBorder.BorderBrush;
            BadgeBorder.BorderBrush = ThemeBrush("ShellGoldBrush") ?? BadgeBorder.BorderBrush;
            return;
        }

        CardBorder.Background = ThemeBrush("ShellModeCardSurfaceBrush") ?? CardBorder.Background;
        CardBorder.BorderBrush = ThemeBrush("ShellModeCardSurfaceBorderBrush") ?? CardBorder.BorderBrush;
        BadgeBorder.BorderBrush = ThemeBrush("ShellModeIconBorderBrush") ?? BadgeBorder.BorderBrush;
    }

    /// <summary>
    /// Looks only in the application-level resources, not the window's or control's own. Returns
    /// null when there is no application, the key is missing or the value is not a Brush.
    /// </summary>
    private static System.Windows.Media.Brush? ThemeBrush(string key) =>
        Application.Current?.Resources[key] as System.Windows.Media.Brush;
}
