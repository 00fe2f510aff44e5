/*
 * Creates the lifelines bar; InitializeComponent builds all of its content.
 */
using System.Windows.Controls;

namespace WerWirdMillionaer.Controls
{
    public partial class LifelinesBar : UserControl
    {
        public LifelinesBar()
        {
            InitializeComponent();
        }
    }
}
