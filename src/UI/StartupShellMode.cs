namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Waehlt den Startweg der App-Shell.
    /// LoginThenUpdate bildet den frischen Start nach;
    /// UpdateOnly bleibt fuer eine Rueckkehr aus dem Spiel eingeloggt.
    /// </summary>
    public enum StartupShellMode
    {
        LoginThenUpdate,
        UpdateOnly
    }
}
