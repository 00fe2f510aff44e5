/*
 * Code-behind of MoneyTreeView whose constructor loads the control's XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace WerWirdMillionaer.Controls
{
    public partial class MoneyTreeView : UserControl
    {
        public MoneyTreeView()
        {
            InitializeComponent();
        }
    }
}
