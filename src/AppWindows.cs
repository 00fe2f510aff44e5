using WerWirdMillionaer.UI;

namespace WerWirdMillionaer
{
    /// <summary>
    /// Referenzen auf offene Spielfenster (Moderator, Bildschirm, Live-TV).
    /// </summary>
    public static class AppWindows
    {
        public static Host? Host { get; set; }
        public static Contestant? Contestant { get; set; }
        public static Audience? Audience { get; set; }
    }
}
