using System.Windows;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>Shared sizes for shell windows (11pt) including chrome, shadow margin, and footer band.</summary>
public static class ShellDimensions
{
    /// <summary>Actual content width inside the rounded chrome (11pt window).</summary>
    public const double ContentWidth = 720;

    /// <summary>Content height for modes, category, landing, “how it works” (without country parallax).</summary>
    public const double ContentHeight = 640;

    /// <summary>Country shell content height (postcard + banner + cards).</summary>
    public const double CountryContentHeight = 720;

    public const double ChromeInset = 8;

    /// <summary>Outer window width: content plus left/right shell margins.</summary>
    public const double Width = ContentWidth + ChromeInset * 2;

    /// <summary>Outer window height menu/mode/category/landing: content plus top/bottom shell margins.</summary>
    public const double Height = ContentHeight + ChromeInset * 2;

    /// <summary>Outer window height country shell.</summary>
    public const double CountryHeight = CountryContentHeight + ChromeInset * 2;

    public static Thickness ChromeMargin { get; } = new(ChromeInset);

    public static Thickness HeaderBandPadding { get; } = new(28, 26, 28, 20);

    public static Thickness FooterBandPadding { get; } = new(28, 12, 28, 16);

    public static Thickness CloseButtonMargin { get; } = new(0, 20, 20, 0);

    public static Thickness BackButtonMargin { get; } = new(20, 20, 0, 0);
}
