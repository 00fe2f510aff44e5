/*
 * An overlay control with two bindable on/off switches for its gameplay and explanation slots.
 * They are dependency properties, so markup, styles and bindings can set them. The gameplay slot
 * is on by default and the explanation slot is off, and the constructor only builds the visual
 * content.
 */
using System.Windows;
using System.Windows.Controls;

namespace WerWirdMillionaer.Controls
{
    public partial class ModeratorHintOverlayControl : UserControl
    {
        public static readonly DependencyProperty IncludeGameplaySlotProperty =
            DependencyProperty.Register(
                nameof(IncludeGameplaySlot),
                typeof(bool),
                typeof(ModeratorHintOverlayControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty IncludeExplanationSlotProperty =
            DependencyProperty.Register(
                nameof(IncludeExplanationSlot),
                typeof(bool),
                typeof(ModeratorHintOverlayControl),
                new PropertyMetadata(false));

        /// <summary>
        /// These are plain CLR wrappers. WPF bindings write to the dependency property directly, so
        /// any logic placed in these accessors would be skipped.
        /// </summary>
        public bool IncludeGameplaySlot
        {
            get => (bool)GetValue(IncludeGameplaySlotProperty);
            set => SetValue(IncludeGameplaySlotProperty, value);
        }

        public bool IncludeExplanationSlot
        {
            get => (bool)GetValue(IncludeExplanationSlotProperty);
            set => SetValue(IncludeExplanationSlotProperty, value);
        }

        public ModeratorHintOverlayControl()
        {
            InitializeComponent();
        }
    }
}
