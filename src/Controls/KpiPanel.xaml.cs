/*
 * Creates the key figures panel; InitializeComponent builds all of its content.
 */
using System.Windows.Controls;

namespace WerWirdMillionaer.Controls
{
    public partial class KpiPanel : UserControl
    {
        public KpiPanel()
        {
            InitializeComponent();
        }
    }
}
