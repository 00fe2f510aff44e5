/*
 * Presents a dialog that lets the user pick a game package, grouped by country, from the groups in
 * ClientBootstrapContext.Current. The constructor builds one accordion section per group: a
 * clickable header with a rotating arrow above a collapsed panel of package cards. At most one
 * section is open at a time, and the window height is refreshed after every expand or collapse.
 * Clicking an enabled card stores it in SelectedPackage and closes with DialogResult true. Back
 * first collapses an open section; otherwise it sets RequestNavigateToHub and closes with
 * DialogResult false. A UI heartbeat trace runs from Loaded until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.UI.Shell;
using WerWirdMillionaer.Utils;
using Path = System.Windows.Shapes.Path;

namespace WerWirdMillionaer.UI
{
    public partial class LaunchCountryWindow : Window
    {
        /// <summary>
        /// Keeps a country group together with the controls built for it, so a toggle can update
        /// panel visibility, expanded state and arrow rotation in one place.
        /// </summary>
        private sealed class CountryAccordionSection
        {
            public CountryAccordionSection(
                ClientBootstrapCountryGroup group,
                StackPanel root,
                Grid header,
                StackPanel packagePanel,
                Path arrow)
            {
                Group = group;
                Root = root;
                Header = header;
                PackagePanel = packagePanel;
                Arrow = arrow;
            }

            public ClientBootstrapCountryGroup Group { get; }
            public StackPanel Root { get; }
            public Grid Header { get; }
            public StackPanel PackagePanel { get; }
            public Path Arrow { get; }
            /// <summary>
            /// Mirrors whether PackagePanel is visible; SetExpandedSection and CollapseAllSections
            /// always set both together.
            /// </summary>
            public bool IsExpanded { get; set; }
        }

        /// <summary>
        /// Null until an enabled package card is clicked; it is set just before the dialog closes
        /// with DialogResult true.
        /// </summary>
        public ClientBootstrapCountryPackage? SelectedPackage { get; private set; }
        /// <summary>
        /// Set only when Back closes the window while no section is expanded.
        /// </summary>
        public bool RequestNavigateToHub { get; private set; }

        /// <summary>
        /// Sections in display order, rebuilt from scratch by BuildPackageSections.
        /// </summary>
        private readonly List<CountryAccordionSection> _sections = new();

        public LaunchCountryWindow()
        {
            InitializeComponent();
            AppIcon.ApplyTo(this);
            ShellWindowLayout.Configure(this, Header);

            var versionTag = AppVersionInfo.GetDisplayTag();
            Title = LoginGreetingText.FormatWindowTitle(versionTag);
            VersionText.Text = versionTag;

            // Sections are built in the constructor, before Loaded refreshes the window height.
            BuildPackageSections();

            Loaded += OnCountryWindowLoaded;
        }

        private void OnCountryWindowLoaded(object? sender, RoutedEventArgs e)
        {
            LaunchFlowTrace.Step("LaunchCountryWindow Loaded");
            LaunchFlowTrace.StartUiHeartbeatMonitor(this, nameof(LaunchCountryWindow));
            ShellWindowLayout.RefreshSizeToContentHeight(this);
            if (Application.Current is App app)
            {
                // The music toggle is bound only when the running application is the App class.
                MenuMusicToggle.BindMusicSession(app.GetShellHubMusicSession());
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            UiClickHelper.TryPlay();
            // Back works in two steps: with a section open, the first click only collapses it and
            // the second click leaves the window.
            if (_sections.Exists(section => section.IsExpanded))
            {
                CollapseAllSections();
                return;
            }

            RequestNavigateToHub = true;
            // DialogResult false, together with RequestNavigateToHub, tells the caller this was a
            // navigation back rather than a package choice.
            DialogResult = false;
            Close();
        }

        private void CollapseAllSections()
        {
            foreach (var section in _sections)
            {
                section.PackagePanel.Visibility = Visibility.Collapsed;
                section.IsExpanded = false;
                // Angle 0 around the point 12,12, the centre of the chevron, points the arrow
                // right again.
                section.Arrow.RenderTransform = new RotateTransform(0, 12, 12);
            }

            // Collapsing changes the content height, so the window size is refreshed afterwards.
            ShellWindowLayout.RefreshSizeToContentHeight(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            LaunchFlowTrace.StopUiHeartbeatMonitor();
            LaunchFlowTrace.Step("LaunchCountryWindow Closed");
            base.OnClosed(e);
        }

        private void BuildPackageSections()
        {
            // Both the visual children and the section list are cleared, so a second call does not
            // duplicate sections.
            PackageSectionsPanel.Children.Clear();
            _sections.Clear();

            var bootstrap = ClientBootstrapContext.Current;
            var groups = bootstrap?.CountryGroups;
            // A missing bootstrap context, missing groups or an empty array all end in a single
            // placeholder text and no sections.
            if (groups == null || groups.Length == 0)
            {
                PackageSectionsPanel.Children.Add(new TextBlock
                {
                    Text = "Keine Spielpakete verfügbar.",
                    Foreground = (Brush)FindResource("ShellMutedBrush") ?? Brushes.Gray,
                    FontSize = 13,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                return;
            }

            var first = true;
            foreach (var group in groups)
            {
                // A thin separator goes between groups but not before the first, so three groups
                // get two separators.
                if (!first)
                {
                    PackageSectionsPanel.Children.Add(new Border
                    {
                        Height = 1,
                        Background = (Brush)FindResource("ShellCardBorderBrush") ?? Brushes.Gray,
                        Margin = new Thickness(0, 14, 0, 14),
                        Opacity = 0.35
                    });
                }

                first = false;

                var section = CreateCountrySection(group);
                _sections.Add(section);
                PackageSectionsPanel.Children.Add(section.Root);
            }
        }

        private CountryAccordionSection CreateCountrySection(ClientBootstrapCountryGroup group)
        {
            // The header shows CountryLabel and falls back to Country when the label is null,
            // empty or whitespace.
            var rootVariant = string.IsNullOrWhiteSpace(group.CountryLabel) ? group.Country : group.CountryLabel;
            var packagePanel = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 10, 0, 0)
            };

            // Null Packages is treated as empty: the header still appears, but expanding it shows
            // no cards.
            var packages = group.Packages ?? System.Array.Empty<ClientBootstrapCountryPackage>();
            foreach (var package in packages)
            {
                packagePanel.Children.Add(CreatePackageCard(group, package));
            }

            // The chevron runs from 9,6 to 15,12 to 9,18 and is centred on 12,12; rotating it 90
            // degrees around that point turns it from pointing right to pointing down.
            var arrow = new Path
            {
                Data = Geometry.Parse("M9,6 L15,12 L9,18"),
                Stroke = (Brush)FindResource("ShellGoldDimBrush") ?? Brushes.Goldenrod,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, -2, 0),
                RenderTransform = new RotateTransform(0, 12, 12)
            };

            var header = new Grid
            {
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            // The star column gives the label all remaining width, and the auto column keeps the
            // arrow at the right edge.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var countryLabel = new TextBlock
            {
                Text = rootVariant,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("ShellTextBrush") ?? Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };

            arrow.VerticalAlignment = VerticalAlignment.Center;
            arrow.HorizontalAlignment = HorizontalAlignment.Center;
            // These settings replace the margin from the arrow's initializer, leaving 10 units
            // between label and arrow.
            arrow.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(countryLabel, 0);
            Grid.SetColumn(arrow, 1);
            header.Children.Add(countryLabel);
            header.Children.Add(arrow);

            var root = new StackPanel();
            root.Children.Add(header);
            root.Children.Add(packagePanel);

            // The section is created before the click handler is attached, so the lambda can
            // capture it.
            var section = new CountryAccordionSection(group, root, header, packagePanel, arrow);
            header.MouseLeftButtonUp += (_, e) =>
            {
                ToggleSection(section);
                // Marking the mouse-up handled stops it from bubbling to parent elements.
                e.Handled = true;
            };

            return section;
        }

        private void ToggleSection(CountryAccordionSection section)
        {
            LaunchFlowTrace.UiHeartbeat($"{nameof(LaunchCountryWindow)} accordion toggle");
            UiClickHelper.TryPlay();
            // Passing the negated state means that clicking the open section closes it and
            // clicking any other section opens it.
            SetExpandedSection(section, !section.IsExpanded);
        }

        private void SetExpandedSection(CountryAccordionSection target, bool expand)
        {
            foreach (var section in _sections)
            {
                // Only the target can end up open. For example, if A is open and B's header is
                // clicked, expand is true: A gets false and closes, and B gets true and opens.
                // Clicking B again passes false, and all sections close.
                var willExpand = ReferenceEquals(section, target) && expand;
                section.PackagePanel.Visibility = willExpand ? Visibility.Visible : Visibility.Collapsed;
                section.IsExpanded = willExpand;
                section.Arrow.RenderTransform = new RotateTransform(willExpand ? 90 : 0, 12, 12);
            }

            ShellWindowLayout.RefreshSizeToContentHeight(this);
        }

        private ShellModeCard CreatePackageCard(
            ClientBootstrapCountryGroup group,
            ClientBootstrapCountryPackage package)
        {
            // A package counts as playable only if Enabled is set and VariantId is positive.
            // Otherwise the card reads Demnächst verfügbar, is disabled and faded to 0.45 opacity,
            // and gets no click handler.
            var enabled = package.Enabled && package.VariantId > 0;
            // Compared case-insensitively, so HIGH_SPEED also selects the high-speed icon and
            // description.
            var isHighSpeed = string.Equals(package.RuleFamily, "high_speed", StringComparison.OrdinalIgnoreCase);

            var description = enabled
                ? BuildEnabledDescription(group, package, isHighSpeed)
                : "Demnächst verfügbar";

            var card = new ShellModeCard
            {
                Title = package.MenuLabel,
                Description = description,
                IconSource = isHighSpeed
                    ? (ImageSource)FindResource("IconHighSpeed")
                    : (ImageSource)FindResource("IconTv2026"),
                IsEnabled = enabled,
                Opacity = enabled ? 1.0 : 0.45,
                Margin = new Thickness(0, 0, 0, 10),
                Tag = package
            };

            if (enabled)
                card.CardClick += PackageCard_Click;

            return card;
        }

        private static string BuildEnabledDescription(
            ClientBootstrapCountryGroup group,
            ClientBootstrapCountryPackage package,
            bool isHighSpeed)
        {
            // Uses the same label fallback as the section header.
            var countryName = string.IsNullOrWhiteSpace(group.CountryLabel) ? group.Country : group.CountryLabel;
            if (isHighSpeed)
            {
                return $"High-Speed-Modus für {countryName} – baut auf der TV-Version 2026 auf.";
            }

            return $"TV-Version 2026 für {countryName} – länderspezifisches Regelwerk, Design und Soundset.";
        }

        private void PackageCard_Click(object sender, RoutedEventArgs e)
        {
            // Senders that are not a card carrying a package in Tag are ignored.
            if (sender is not ShellModeCard { Tag: ClientBootstrapCountryPackage package })
                return;

            // Repeats the Enabled and VariantId check from CreatePackageCard, so a disabled
            // package cannot be chosen even if a click arrives.
            if (!package.Enabled || package.VariantId <= 0)
                return;

            LaunchFlowTrace.Step($"LaunchCountryWindow package click: {package.MenuLabel}, variantId={package.VariantId}, soundset={package.SoundsetId}");
            SelectedPackage = package;
            e.Handled = true;
            UiClickHelper.TryPlay();
            // DialogResult true marks a package choice; SelectedPackage is set before it, so the
            // caller can read it after the dialog returns.
            DialogResult = true;
            Close();
        }
    }
}
