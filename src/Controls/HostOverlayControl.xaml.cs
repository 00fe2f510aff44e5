/*
 * Creates the host overlay control; its whole content is built by InitializeComponent.
 */
using System.Windows.Controls;

namespace WerWirdMillionaer.Controls
{
    public partial class HostOverlayControl : UserControl
    {
        public HostOverlayControl()
        {
            InitializeComponent();
        }
    }
}
