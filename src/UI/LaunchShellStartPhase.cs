namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Nennt den gewaehlten Startweg der App-Shell. Die Startseite und die damit
    /// konsistente Botschaft folgen nur aus diesem einen Wert.
    /// </summary>
    public enum LaunchShellStartPhase
    {
        LoginThenUpdate,
        UpdateOnly,
        HubOnly
    }
}
