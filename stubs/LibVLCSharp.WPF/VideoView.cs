// Stand-in for the LibVLCSharp.WPF package, which is not served here. The program only imports its
// namespace; VideoView is the package's video surface: a plain content control holding the player.
namespace LibVLCSharp.WPF
{
    public class VideoView : System.Windows.Controls.ContentControl
    {
        public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }
    }
}
