/*
 * Header line of the shell windows: shows the title of the window it sits in.
 */
using System.Windows.Controls;

namespace WerWirdMillionaer.UI.Shell;

public partial class ShellHeader : UserControl
{
    public ShellHeader()
    {
        InitializeComponent();
    }
}
