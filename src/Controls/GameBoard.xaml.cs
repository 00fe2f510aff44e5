using System.Windows.Controls;
using WerWirdMillionaer.Domain;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Presentation;

namespace WerWirdMillionaer.Controls;

internal enum BoardOverlayKind
{
    None,
    GenericMessage,
    PhoneText,
    PhoneCountdown
}

/// <summary>Spielbrett eines Fensters (Frage, Antworten, Geldleiter, Joker, Einblendungen).</summary>
public partial class GameBoard : UserControl
{
    public GameBoard()
    {
        InitializeComponent();
    }
}
